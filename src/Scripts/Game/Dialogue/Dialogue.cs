/*
 * Drives one branching conversation on a clickable scene object. On first use it loads a JSON
 * array of DialogueRow from Resources at DialogueName/DialogueName, indexes its anchors, and fills
 * in inherited anchors and speakers. RequestRows then hands rows in batches to the level's
 * DialogueCanvas, starting from PersistentData.CurrentIndex. HandleReplyClick and StartFromAnchor
 * move that index before asking for the next batch. Progress, history and the destroyed flag live
 * in per-level PersistentDialogueData, so LoadHistory can replay earlier rows and CheckDestroyed
 * can hide or restore the object.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Dialogue")]
public class Dialogue : ClickableEnvironmentItem {
    [HideInInspector]
    public PersistentDialogueData PersistentData;

    public string DialogueName;

    public Sprite Portrait1, Portrait2, Portrait3, Portrait4;
    public string Speaker1Name, Speaker2Name, Speaker3Name, Speaker4Name;

    private List<DialogueRow> _dialogueData;
    /// <summary>
    /// Maps each anchor name to its row index and is filled only by ParseDialogueBlocks. It must be
    /// empty before a parse, because Dictionary.Add throws on a key already present.
    /// </summary>
    private Dictionary<string, int> _anchors = new Dictionary<string, int>();
    [HideInInspector]
    public bool EnableInFight;
    /// <summary>
    /// True only while StartFromAnchor runs. While it is set, RequestRows and nested
    /// StartFromAnchor calls return at once.
    /// </summary>
    private bool _waitingForAnchor;

    [System.NonSerialized]
    [HideInInspector]
    public bool SystemExitOnly;

    public override void OnEnable() {
        base.OnEnable();

        if (!LevelDataDependent.LevelData.Dialogues.Contains(this)) {
            LevelDataDependent.LevelData.Dialogues.Add(this);
        }

        this.AnimatePosition = false;
        this.AnimateRotation = false;

        this.Renderers = null;

        Reset();
    }

    public override void OnDestroy() {
        if (LevelDataDependent.LevelData) {
            LevelDataDependent.LevelData.Dialogues.Remove(this);
        }
        base.OnDestroy();
    }

    public void CheckDestroyed() {
        PersistentData = GlobalData.Instance.GetLevelSpecifics(Application.loadedLevelName).GetDialogueData(DialogueName);
        if (PersistentData.Destroyed) {
            DestroyDialogue();
        } else {
            RestoreDialogue();
        }
    }

    /// <summary>
    /// Waits at least one frame and then until global loading ends, so CheckDestroyed reads this
    /// level's persistent data only after loading has finished.
    /// </summary>
    IEnumerator CheckDestroyedLater() {
        yield return new WaitForEndOfFrame();

        while(GlobalData.Instance.IsLoading) {
            yield return new WaitForEndOfFrame();
        }

        CheckDestroyed();
    }

    public void DestroyDialogue() {
        if (ParentBlock) {
            ParentBlock.AllChildren.Remove(this);
            ParentBlock.ClearCache();
        }
        if (LevelDataDependent.LevelData.DialogueShown) {
            LevelDataDependent.LevelData.CloseAll();
        }

        gameObject.SetActive(false);
    }

    public void RestoreDialogue() {
        // Both are cleared so that the CheckDependencies call below reparses the resource. A
        // leftover anchor would make the first Add in ParseDialogueBlocks throw.
        _anchors.Clear();
        _dialogueData = null;
        CheckDependencies();

        if (ParentBlock && !ParentBlock.AllChildren.Contains(this)) {
            ParentBlock.AllChildren.Add(this);
            ParentBlock.ClearCache();
        }

        gameObject.SetActive(true);
    }

    public void LoadHistory() {
        PersistentData = GlobalData.Instance.GetLevelSpecifics(Application.loadedLevelName).GetDialogueData(DialogueName);

        if (PersistentData.Destroyed) {
            DestroyDialogue();
        }

        // Rewinds to the last entry point, so the next RequestRows issues that block again after
        // the history has been replayed.
        PersistentData.CurrentIndex = PersistentData.LastEntryPoint;
        LevelDataDependent.LevelData.DialogueCanvas.ScheduledRows = PersistentData.History;

        // Each saved row is replayed with its CachedText cleared so the text is rebuilt. If a row
        // marks the dialogue destroyed, the replay stops there.
        for (int i = 0; i < LevelDataDependent.LevelData.DialogueCanvas.ScheduledRows.Count; i++) {
            DialogueRow row = LevelDataDependent.LevelData.DialogueCanvas.ScheduledRows[i];
            row.CachedText = null;
            LevelDataDependent.LevelData.DialogueCanvas.ProcessRow(row, false);

            if (PersistentData.Destroyed) {
                DestroyDialogue();
                return;
            }

            LevelDataDependent.LevelData.DialogueCanvas.CurrentIndex++;
        }
    }

    public override void OnItemClicked() {
        CheckDependencies();
        LevelDataDependent.LevelData.ShowDialogue(this);
    }

    public override void CheckDependencies() {
        base.CheckDependencies();

        if(_dialogueData == null) {
            try {
                // Anything around the array is cut away from the first '[' to the last ']', so
                // 'data = [ ... ];' becomes '[ ... ]'. Any exception is logged, and a failure
                // before deserialization leaves _dialogueData null, so the next call tries again.
                string jsonString = ((TextAsset)Resources.Load(DialogueName + "/" + DialogueName, typeof(TextAsset))).text;
                if(!jsonString.StartsWith("[")) {
                    int start = jsonString.IndexOf("[");
                    int end   = jsonString.LastIndexOf("]") + 1;
                    jsonString = jsonString.Substring(start, end - start);
                }
                _dialogueData = JsonConvert.DeserializeObject<List<DialogueRow>>(jsonString);

                if(_dialogueData != null && _dialogueData.Count > 0) {
                    ParseDialogueBlocks();
                }
            } catch (System.Exception e) {
                Debug.Log("Dialogue " + DialogueName + " could not be parsed.");
                Debug.Log(e);
            }
        }
    }

    /// <summary>
    /// Makes one pass over the rows. A row with its own anchor records its index, and rows without
    /// one inherit the last anchor seen. A row with no command inherits the last #npc or #player...
    /// command, so unmarked rows after #playeroption read as #playeroption. Rows before the first
    /// anchor or speaker keep null. A duplicate anchor throws from Add, which CheckDependencies
    /// catches with the later rows left unprocessed.
    /// </summary>
    void ParseDialogueBlocks() {
        string currentSpeaker = null;
        string currentAnchor = null;

        for (int i = 0; i < _dialogueData.Count; i++) {
            DialogueRow row = _dialogueData[i];

            // Is there an anchor?
            if(!string.IsNullOrEmpty(row.Anchor)) {
                _anchors.Add(row.Anchor, i);
                currentAnchor = row.Anchor;
            } else {
                row.Anchor = currentAnchor;
            }

            // Is there a speaker?
            if(string.IsNullOrEmpty(row.Command)) {
                row.Command = currentSpeaker;
            } else if(row.Command == "#npc" || row.Command.StartsWith("#player")) {
                currentSpeaker = row.Command;
            }
        }
    }

    /// <summary>
    /// Schedules rows until a stopping row is reached. Example with rows 0 #npc, 1 #npc, 2
    /// #playeroption, 3 #playeroption, 4 #npc, starting at 0: rows 0 to 3 are scheduled, row 2 sets
    /// LastEntryPoint to 2, row 4 ends the option block, and CurrentIndex ends at 5.
    /// </summary>
    public void RequestRows() {
        if (_waitingForAnchor) {
            return;
        }

        if (PersistentData.Destroyed) {
            DestroyDialogue();
        }

        bool showingOption = false;
        PersistentData.LastEntryPoint = PersistentData.CurrentIndex;

        if (_dialogueData == null) {
            return;
        }
        while (PersistentData.CurrentIndex < _dialogueData.Count) {
            DialogueRow row = _dialogueData[PersistentData.CurrentIndex];

            // LastEntryPoint follows the last player line or the first option of a block, which is
            // the point LoadHistory rewinds to.
            if (row.Command == "#player" || (row.Command == "#playeroption" && !showingOption)) {
                PersistentData.LastEntryPoint = PersistentData.CurrentIndex;
            }

            if (!showingOption && row.Command == "#playeroption") {
                showingOption = true;
            }
            // The index moves past the row before the option-block test, so the row that ends a
            // block is passed over unscheduled. HandleReplyClick later sets the index from the
            // chosen reply's anchor.
            PersistentData.CurrentIndex++;
            
            if (showingOption && row.Command != "#playeroption" && !string.IsNullOrEmpty(row.Command)) {
                break;
            }

            // Jump rows are never scheduled. A jump that succeeds continues from the anchor, and a
            // failed one falls through to the stop test and moves on to the next row.
            if(!string.IsNullOrEmpty(row.Command) && row.Command.Contains("jump")) {
                if (EvaluateJump(row)) {
                    continue;
                } // jump didn't work
            } else {
                LevelDataDependent.LevelData.DialogueCanvas.ScheduledRows.Add(row);
                LevelDataDependent.LevelData.DialogueCanvas.DisableCloseIfNeeded(row);
            }

            // A #player line, a #learn row or any #exit... row is scheduled first and then ends
            // the batch.
            if(row.Command == "#player" || row.Command == "#learn" || (row.Command != null && row.Command.StartsWith("#exit"))) {
                break;
            }
        }
    }

    /// <summary>
    /// Returns true only when CurrentIndex was moved. For #ifjump, notfirst jumps when NotFirst is
    /// set, and event or spell jumps when the named entry is present, or absent if Variable1
    /// contains '!'. Item jumps when the party holds at least the count from Variable3, or fewer
    /// with '!'. Example: count 2, have 3, no '!' gives false == false, so it jumps to Variable2.
    /// </summary>
    private bool EvaluateJump(DialogueRow row) {
        if (row.Command == "#jump") {
            return JumpToAnchor(row.Variable1);
        } else if (row.Command == "#ifjump" && !string.IsNullOrEmpty(row.Variable1)) {
            if(row.Variable1 == "notfirst" && PersistentData.NotFirst) {
                return JumpToAnchor(row.Variable2);
            } else if(row.Variable1.StartsWith("event")) {
                string vEvent = row.GetVariableString(row.Variable1);
                if(!string.IsNullOrEmpty(vEvent) && LevelDataDependent.LevelData.StoryEvents.Contains(vEvent) != row.Variable1.Contains("!")) {
                    return JumpToAnchor(row.Variable2);
                }
            } else if(row.Variable1.StartsWith("item")) {
                string vItem = row.GetVariableString(row.Variable1);
                if(!string.IsNullOrEmpty(vItem)) {
                    int count = row.ParseVariableNumber(row.Variable3, 1);
                    int have  = LevelDataDependent.LevelData.CountPartyItems(vItem);
                    if(row.Variable1.Contains("!") == have < count) {
                        return JumpToAnchor(row.Variable2);
                    }
                }
            } else if(row.Variable1.StartsWith("spell")) {
                string vSpell = row.GetVariableString(row.Variable1);
                if(!string.IsNullOrEmpty(vSpell) && LevelDataDependent.LevelData.LearnedSpells.Contains(vSpell) != row.Variable1.Contains("!")) {
                    return JumpToAnchor(row.Variable2);
                }
            }
        } 
        return false;
    }

    /// <summary>
    /// Continues from the reply's Variable2 anchor. Without that anchor, the index stays where
    /// RequestRows left it. A copy of the reply is scheduled and tagged with the active player's
    /// id, unless Variable3 starts with 'player'.
    /// </summary>
    public void HandleReplyClick(DialogueRow row) {
        if (row != null && _anchors != null) {
            int currentIndex = PersistentData.CurrentIndex;
            if (JumpToAnchor(row.Variable2) == false) {
                PersistentData.CurrentIndex = currentIndex;
            }
            LevelDataDependent.LevelData.DialogueCanvas.ClearReplies();

            DialogueRow newRow = new DialogueRow(row);
            newRow.ShouldDisplay = true;
            if(string.IsNullOrEmpty(newRow.Variable3) || !newRow.Variable3.StartsWith("player")) {
                newRow.PlayerId = LevelDataDependent.LevelData.ActivePlayer.UniqueObjectId;
            }

            LevelDataDependent.LevelData.DialogueCanvas.ScheduledRows.Add(newRow);
            LevelDataDependent.LevelData.DialogueCanvas.DisableCloseIfNeeded(newRow);
            RequestRows();
        }
    }

    public bool JumpToAnchor(string anchor) {
        int index;
        if (!_anchors.TryGetValue(anchor, out index)) {
            return false;
        }
        PersistentData.CurrentIndex = index;
        return true;
    }

    public void StartFromAnchor(string anchor) {
        if (_waitingForAnchor) {
            return;
        }

        // Makes any RequestRows reached through OnItemClicked return early, so nothing is
        // scheduled from the old index before the index is moved.
        _waitingForAnchor = true;
        OnItemClicked();
        LevelDataDependent.LevelData.DialogueCanvas.ClearReplies();
        // On a miss, TryGetValue writes the default 0, so an unknown anchor restarts the dialogue
        // from its first row.
        _anchors.TryGetValue(anchor, out PersistentData.CurrentIndex);
        _waitingForAnchor = false;
        RequestRows();
    }

    /// <summary>
    /// Per-dialogue state fetched from GlobalData by level and DialogueName. CurrentIndex is the
    /// next row RequestRows reads, LastEntryPoint is the rewind point, and History is the list
    /// LoadHistory replays.
    /// </summary>
    [System.Serializable]
    public class PersistentDialogueData {
        public bool NotFirst;
        public int CurrentIndex;
        public int LastEntryPoint;

        public bool Destroyed;

        public List<DialogueRow> History = new List<DialogueRow>();
    }
}

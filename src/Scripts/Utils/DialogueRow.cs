/*
 * Holds one row of dialogue script data, with identifiers, a command, three variable strings,
 * flags, a text key and a player id, plus helpers that pull numbers or strings out of variable
 * strings. The copy constructor copies every field except CachedText, so a copy resolves its text
 * again.
 */
using System;
using System.Text.RegularExpressions;

public class DialogueRow
{
    public string RowId;
    public string Anchor;
    public string Command;
    public string Variable1;
    public string Variable2;
    public string Variable3;
    public bool ShouldDisplay;
    public bool Executed;
    public string TextKey;
    [NonSerialized]
    public string CachedText;
    public string PlayerId;

    public DialogueRow() {}
    
	public DialogueRow(DialogueRow original) : base() // Copy constructor.
	{
        RowId = original.RowId;
        Anchor = original.Anchor;
		Command = original.Command;
	    Variable1 = original.Variable1;
	    Variable2 = original.Variable2;
	    Variable3 = original.Variable3;
        ShouldDisplay = original.ShouldDisplay;
		Executed = original.Executed;
		TextKey = original.TextKey;
	    PlayerId = original.PlayerId;
	}

	public string GetText(LevelData levelData)
	{
	    // The text is resolved once and cached: a non-empty TextKey goes through levelData,
	    // otherwise Variable1 is used. An empty result counts as not cached.
	    if (string.IsNullOrEmpty(CachedText))
	    {
	        if (string.IsNullOrEmpty(TextKey))
	        {
		        CachedText = Variable1;
	        }
	        else
			{
				CachedText = levelData.GetText(TextKey);
			}
	    }
        return CachedText;
	}
	
    public int ParseVariableNumber(string variable, int failoverValue)
    {
        var val = failoverValue;
        if (!string.IsNullOrEmpty(variable))
        {
            try
            {
                // Any failed parse, including an out-of-range value, returns failoverValue.
                val = Int32.Parse(variable);
            }
            catch
            {
                val = failoverValue;
            }
        }
        return val;
    }
    public long GetVariableNumber(string variable)
    {
		var val = 0L;
		if (!string.IsNullOrEmpty(variable))
		{
			var separators = new[] {' ', '='};
			// Takes whatever follows the last space or '='; e.g. "gold = 25" yields 25. With no
			// separator, or a tail that doesn't parse, the result is 0.
			var separatorPosition = variable.LastIndexOfAny(separators) + 1;
			if (separatorPosition > 0)
			{
				var valStr = variable.Substring(separatorPosition);
                long.TryParse(valStr, out val);
			}
		}
		return val;
    }
    public string GetVariableString(string variable)
    {
        if (!string.IsNullOrEmpty(variable))
        {
            var separators = new[] {' ', '='};
            var separatorPosition = variable.LastIndexOfAny(separators) + 1;
            if (separatorPosition > 0)
            {
                return variable.Substring(separatorPosition);
            }
        }
        return null;
    }
    public long GetVariableNumberByKey(string variable, string key)
    {
        var val = 0L;
        if (!string.IsNullOrEmpty(variable))
        {
            if (variable.Contains(key))
            {
	            // Reads the first digits after the key and one space; e.g. key "hp" in "hp 12 mp
	            // 4" yields 12.
	            var searchPattern = key + " (\\d+)";
	            var matches = Regex.Matches(variable, searchPattern);
	            if (matches.Count > 0)
	            {
					var valStr = matches[0].Groups[1].Value;
					if (valStr != null)
					{
				        long.TryParse(valStr, out val);
					}
	            }
            }
        }
        return val;
    }
}

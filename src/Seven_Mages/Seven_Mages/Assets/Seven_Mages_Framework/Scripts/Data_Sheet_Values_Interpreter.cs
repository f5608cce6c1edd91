using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System;

#if UNITY_EDITOR
using UnityEditor;
#endif

[AddComponentMenu("Seven Mages/Internal/Thresholds Convertor", 1)]
public class SheetValuesInterpreter
{
    private List<int> _levelThresholds = new List<int>();
    private List<int> _bonusThresholds = new List<int>();
    private Dictionary<string, Vector3> _mapLabelPositions = new Dictionary<string, Vector3>();

    public SheetValuesInterpreter() { }

    public void Init()
    {
        _levelThresholds.Clear();
        for (int ii = 0; ii < Google2u.LevelExps.Instance.Rows.Count; ++ii)
        {
            Google2u.LevelExpsRow _row = Google2u.LevelExps.Instance.Rows[ii];
            _levelThresholds.Add(_row._Experience);
        }

        _bonusThresholds.Clear();
        for (int ii = 0; ii < Google2u.BonusExps.Instance.Rows.Count; ++ii)
        {
            Google2u.BonusExpsRow _row = Google2u.BonusExps.Instance.Rows[ii];
            _bonusThresholds.Add(_row._Experience);
        }

        _mapLabelPositions.Clear();
        for (int ii = 0; ii < Google2u.MapLabelPositions.Instance.Rows.Count; ++ii)
        {
            Google2u.MapLabelPositionsRow _row = Google2u.MapLabelPositions.Instance.Rows[ii];
            _mapLabelPositions.Add(_row._Level.ToLower(), new Vector3((float)_row._PosX, (float)_row._PosY, 0));
        }
    }

    public int GetMinExpsForLevel(int level)
    {
        if (_levelThresholds.Count <= 0)
            Init();
        if (level >= _levelThresholds.Count)
            return _levelThresholds[_levelThresholds.Count - 1];
        return _levelThresholds[level - 1];
    }

    public int GetLevelForExps(int exps)
    {
        if (_levelThresholds.Count <= 0)
            Init();
        int _level = 1;
        for (int ii = 0; ii < _levelThresholds.Count; ++ii)
        {
            int _thr = _levelThresholds[ii];
            if (_thr > exps)
                break;
            _level = ii + 1;
        }
        return _level;
    }

    public int GetBonus(int experience)
    {
        if (_bonusThresholds.Count <= 0)
            Init();
        int _bonusIndex = 0;
        for (int ii = 0; ii < _bonusThresholds.Count; ++ii)
        {
            int _thr = _bonusThresholds[ii];
            if (_thr > experience)
                break;
            _bonusIndex = ii;
        }
        return _bonusIndex;
    }

    public int GetBonusRequirements(int bonus)
    {
        if (_bonusThresholds.Count <= 0)
            Init();
        if (bonus >= _bonusThresholds.Count)
            bonus = _bonusThresholds.Count - 1;
        return _bonusThresholds[bonus];
    }

    public Vector3 GetLabelAnchoredPosition(string levelName)
    {
        Vector3 _pos = Vector3.zero;
        _mapLabelPositions.TryGetValue(levelName, out _pos);
        return _pos;
    }

    public string GetSpecialFloorNameKey(string levelName, int floorNumber)
    {
        if(string.IsNullOrEmpty(levelName))
            return null;

        string _returnValue = null;

        for (int ii = 0; ii < Google2u.SpecialFloorNames.Instance.Rows.Count; ++ii)
        {
            Google2u.SpecialFloorNamesRow _row = Google2u.SpecialFloorNames.Instance.Rows[ii];
            if (_row._Level == levelName && floorNumber == _row._Floor)
            {
                _returnValue = _row._NameKey;
                break;
            }
        }
        return _returnValue;
    }
}

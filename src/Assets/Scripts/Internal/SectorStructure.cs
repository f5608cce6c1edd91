/*
 * Serializable record pairing a sector name with its icon and mask sprites.
 */
using System;
using UnityEngine;

[Serializable]
    public class SectorStructure
    {
        public string Name;
        public Sprite Icon;
        public Sprite Mask;
    }

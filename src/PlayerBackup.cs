/*
 * Serializable holder for integer lists of equipped entries and colors, two IntList preset lists,
 * and a cache folder name.
 */
using System;
using System.Collections.Generic;

namespace PetCompanion
{
	[Serializable]
	internal class PlayerBackup
	{
		public List<int> equipped = new List<int>();

		public List<int> colors = new List<int>();

		public List<IntList> cosmeticPresets = new List<IntList>();

		public List<IntList> colorPresets = new List<IntList>();

		public string cacheFolder = "CosmeticsPresets";
	}
}

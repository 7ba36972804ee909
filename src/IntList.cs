/*
 * Wraps a list of ints, as v, in a class marked Serializable.
 */
using System;
using System.Collections.Generic;

namespace PetCompanion
{
    [Serializable]
    internal class IntList
    {
        public List<int> v = new List<int>();
    }
}

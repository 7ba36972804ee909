/*
 * Declares a repeatable assembly-level attribute that takes an assembly name; the constructor
 * keeps nothing, so the name exists only in the attribute's metadata.
 */
using System;

namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class IgnoresAccessChecksToAttribute : Attribute {
    public IgnoresAccessChecksToAttribute(string assemblyName) {
    }
  }
}

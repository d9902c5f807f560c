/*
 * Declares an internal marker attribute with two boolean flags, applicable to classes, members,
 * interfaces and delegates; it carries no behaviour of its own.
 */
using System;
using System.Net.Http;
using Refit;

namespace RefitInternalGenerated
{
    [AttributeUsage (AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : System.Attribute {
        public bool AllMembers;
        public bool Conditional;
    }
}

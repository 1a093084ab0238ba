/*
 * Turns a Guid into a non-negative int derived from its hash code.
 */
using System;

namespace Clients.SailPlay.Extensions
{
    public static class GuidExtensions
    {
        public static int ToInt32(this Guid value)
        {
            return Math.Abs(value.GetHashCode());
        }
    }
}

/*
 * Holds a cache directory's settings hash and creation time.
 */
using System;

namespace CrossLink.Processing.Utility
{
    public class PartialResultDescriptor
    {
        public string Hash;
        public DateTime Now;
    }
}

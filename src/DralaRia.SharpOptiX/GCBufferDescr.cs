/*
 * Pairs a GCBuffer with an int count in a value type that compares and hashes by both fields. It
 * can also be split back into the two values with deconstruction syntax.
 */
using System;
using System.Numerics;
using System.Collections.Generic;

using Newtonsoft.Json;
using BitMiracle.LibTiff.Classic;
using DralaRia.SharpEncoder;
using System.Collections.Concurrent;

namespace DralaRia.SharpOptiX
{
    internal struct GCBufferDescr
    {
        public GCBuffer b;
        public int count;

        public GCBufferDescr(GCBuffer b, int count)
        {
            this.b = b;
            this.count = count;
        }

        public override bool Equals(object obj)
        {
            return obj is GCBufferDescr descr &&
                   EqualityComparer<GCBuffer>.Default.Equals(b, descr.b) &&
                   count == descr.count;
        }

        public override int GetHashCode()
        {
            // The multiply-and-add mixes in b's hash and then count's. The same buffer with
            // different counts therefore usually hashes differently; unchecked int overflow just
            // wraps.
            int hashCode = 468402337;
            hashCode = hashCode * -1521134295 + b.GetHashCode();
            hashCode = hashCode * -1521134295 + count.GetHashCode();
            return hashCode;
        }

        public void Deconstruct(out GCBuffer b, out int count)
        {
            b = this.b;
            count = this.count;
        }
    }
}

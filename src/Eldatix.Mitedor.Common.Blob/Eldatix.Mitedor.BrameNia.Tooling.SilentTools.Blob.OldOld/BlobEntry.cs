/*
 * Base for typed blob entries that have a ushort id. Public Read and Write pass control to the
 * abstract ReadImplemented and WriteImplemented, which each value type overrides. The file also
 * holds comparers for sorting entries.
 */
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public abstract class BlobEntry<T> : IBlobEntry
    {
        public ushort Id { get; set; }
        public bool IsReadOnly { get; set; }

        public void Read(BlobReader blobReader)
        {
            this.ReadImplemented(blobReader);
        }

        public void Write(BlobWriter blobWriter)
        {
            this.WriteImplemented(blobWriter);
        }
        
        protected abstract void ReadImplemented(BlobReader blobReader);

        protected abstract void WriteImplemented(BlobWriter blobWriter);

        public Type GetBlobValueType()
        {
            return typeof(T);
        }

        public string GetValueToString()
        {
            return Value.ToString();
        }

        public T Value { get; set; }
    }

    /// <summary>
    /// Sorts entries by ascending Id. Both ids are ushort and are promoted to int before the
    /// subtraction, so the result stays between -65535 and 65535 and cannot overflow. For example,
    /// ids 2 and 65535 give -65533.
    /// </summary>
    public class BlobEntryComparer : IComparer<IBlobEntry>, System.Collections.IComparer
    {
        public int Compare(IBlobEntry x, IBlobEntry y)
        {
            return x.Id - y.Id;
        }

        public int Compare(object x, object y)
        {
            return this.Compare((IBlobEntry)x, (IBlobEntry)y);
        }
    }
    
    public class BlobEntryComparer<T> : IComparer<BlobEntry<T>>, IComparer<T>, System.Collections.IComparer
    {
        public int Compare(BlobEntry<T> x, BlobEntry<T> y)
        {
            return x.Id - y.Id;
        }

        public int Compare(object x, object y)
        {
            return this.Compare((BlobEntry<T>)x, (BlobEntry<T>)y);
        }

        /// <summary>
        /// Compares the values themselves, not the ids. A value that is not IComparable counts as
        /// equal to every other value.
        /// </summary>
        public int Compare(T x, T y)
        {
            if (x is IComparable comparable)
            {
                return comparable.CompareTo(y);
            }

            return 0;
        }
    }
}

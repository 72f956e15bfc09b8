// Stands in for the Windows Runtime on this machine: Windows.Foundation and its collections,
// with only what the helper and its tests use.
using System;
using System.Collections.Generic;
using System.IO;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct Point
    {
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// A message's entries. Only the value types that the two parts send cross the connection:
    /// string, int, uint, bool, Guid and a ValueSet inside a ValueSet; each comes back as its own
    /// type, so casts of the values read back work.
    /// </summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
        const byte TagString = 1, TagInt = 2, TagUInt = 3, TagBool = 4, TagGuid = 5, TagValueSet = 6;

        internal void Write(BinaryWriter writer)
        {
            writer.Write(Count);
            foreach (KeyValuePair<string, object> entry in this)
            {
                writer.Write(entry.Key);
                object value = entry.Value;
                if (value is string) { writer.Write(TagString); writer.Write((string)value); }
                else if (value is int) { writer.Write(TagInt); writer.Write((int)value); }
                else if (value is uint) { writer.Write(TagUInt); writer.Write((uint)value); }
                else if (value is bool) { writer.Write(TagBool); writer.Write((bool)value); }
                else if (value is Guid) { writer.Write(TagGuid); writer.Write(((Guid)value).ToByteArray()); }
                else if (value is ValueSet) { writer.Write(TagValueSet); ((ValueSet)value).Write(writer); }
                else throw new ArgumentException("A ValueSet cannot carry a value of type " + (value == null ? "null" : value.GetType().Name), entry.Key);
            }
        }

        internal static ValueSet Read(BinaryReader reader)
        {
            ValueSet set = new ValueSet();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string key = reader.ReadString();
                byte tag = reader.ReadByte();
                switch (tag)
                {
                    case TagString: set.Add(key, reader.ReadString()); break;
                    case TagInt: set.Add(key, reader.ReadInt32()); break;
                    case TagUInt: set.Add(key, reader.ReadUInt32()); break;
                    case TagBool: set.Add(key, reader.ReadBoolean()); break;
                    case TagGuid: set.Add(key, new Guid(reader.ReadBytes(16))); break;
                    case TagValueSet: set.Add(key, Read(reader)); break;
                    default: throw new InvalidDataException("Unknown value tag " + tag);
                }
            }
            return set;
        }
    }
}

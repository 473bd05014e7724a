// Replacement for ADO's Recordset (ADODB), a Windows COM library that does not run here.
// Only the members RMActiveX and the RMReport stand-in call; a disconnected recordset held in memory.
using System.Collections.Generic;

namespace ADODB
{
    public enum DataTypeEnum
    {
        adSmallInt = 2, adInteger = 3, adSingle = 4, adDouble = 5, adBoolean = 11, adVariant = 12,
        adTinyInt = 16, adUnsignedTinyInt = 17, adUnsignedSmallInt = 18, adUnsignedInt = 19,
        adBigInt = 20, adUnsignedBigInt = 21, adGUID = 72, adChar = 129, adDBTimeStamp = 135,
        adVarChar = 200, adVarBinary = 204
    }

    public enum FieldAttributeEnum { adFldIsNullable = 0x20 }

    public enum CursorTypeEnum { adOpenUnspecified = -1 }

    public enum LockTypeEnum { adLockUnspecified = -1 }

    public class Recordset
    {
        internal readonly List<object[]> Records = new List<object[]>();
        internal int Position;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Fields Fields { get; private set; }

        public bool EOF
        {
            get { return Position >= Records.Count; }
        }

        /// <summary>
        /// All arguments are ignored; ADO's Open would use Source and ActiveConnection.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            Records.Clear();
            Position = 0;
        }

        /// <summary>
        /// FieldList and Values are ignored, so the new row holds only nulls; ADO's AddNew would
        /// store those values.
        /// </summary>
        public void AddNew(object FieldList, object Values)
        {
            Records.Add(new object[Fields.Count]);
            Position = Records.Count - 1;
        }

        public void MoveFirst()
        {
            Position = 0;
        }

        public void MoveNext()
        {
            Position++;
        }
    }

    public class Fields : List<Field>
    {
        private readonly Recordset recordset;

        internal Fields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        /// <summary>
        /// DefinedSize and Attrib are dropped here, unlike ADO, which keeps them on the field.
        /// </summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize, FieldAttributeEnum Attrib)
        {
            Add(new Field(recordset, Count, Name, Type));
        }
    }

    public class Field
    {
        private readonly Recordset recordset;
        private readonly int index;

        internal Field(Recordset recordset, int index, string name, DataTypeEnum type)
        {
            this.recordset = recordset;
            this.index = index;
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public DataTypeEnum Type { get; private set; }

        public object Value
        {
            get { return recordset.Records[recordset.Position][index]; }
            set { recordset.Records[recordset.Position][index] = value; }
        }
    }
}

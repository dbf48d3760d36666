using System;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases
{
    /// <summary>
    /// An interface to define the methods and properties for any valid field, accelerator for using generics
    /// </summary>
    public class DatabaseFieldBase
    {
        private object _value;

        /// <summary>
        /// Attaches the field to an existing record. The table comes from the record, and a column
        /// whose Index is -1 is rejected only after it has been stored.
        /// </summary>
        internal DatabaseFieldBase(DatabaseRecordBase record, DatabaseColumnBase column)
        {
            this.ParentTable = record.ParentTable;
            this.ParentRecord = record;
            int index = column.Index;
            this.Column = column;
            if (index == -1)
            {
                throw new IndexOutOfRangeException("Field name was not found in the columns list");
            }
        }

        /// <summary>
        /// Attaches the field to a record and takes its value from the reader's current row, at
        /// the column's index.
        /// </summary>
        internal DatabaseFieldBase(DatabaseRecordBase record, DatabaseColumnBase column, System.Data.IDataRecord reader)
            : this(record, column)
        {
            this._value = reader.GetValue(column.Index);
        }

        /// <summary>
        /// Construct a new, unattached field for a temp-record
        /// </summary>
        /// <param name="column">The parent column</param>
        /// <param name="value">The value of this field</param>
        public DatabaseFieldBase(DatabaseColumnBase column, object value)
        {
            this.Column = column;
            // A null value is stored as an empty string, so fields built here never take the null
            // branches of ToString, ConvertTo or ForceConvertTo.
            if (value == null)
            {
                this._value = "";
                return;
            }
            this._value = Converters.ConvertTo(this.Column, value);
        }

        /// <summary>
        /// Gets the parent table
        /// </summary>
        public DatabaseTableBase ParentTable { get; private set; }

        /// <summary>
        /// Gets the parent record
        /// </summary>
        public DatabaseRecordBase ParentRecord { get; private set; }

        /// <summary>
        /// Gets the column that describes this field
        /// </summary>
        public DatabaseColumnBase Column { get; private set; }

        /// <summary>
        /// Get or set the underlying value
        /// </summary>
        protected object mValue { get { return _value; } set { _value = value; } }

        /// <summary>
        /// Gets or sets the value for the field
        /// </summary>
        public object Value
        {
            get { return _value; }
            set
            {
                // Compares object references, so a new boxed copy of an equal value still counts
                // as a change and is written back.
                if (_value != value)
                {
                    // Checked before assignment, so a rejected primary-key edit leaves the value
                    // untouched.
                    if (Flags.HasFlag(ColumnFlags.PrimaryKey))
                    {
                        throw new InvalidOperationException("Cannot update the primary key of a record");
                    }
                    // The local value changes before the write; if UpdateField throws, the field
                    // keeps the new value anyway.
                    _value = value;
                    // Needs an attached field, because the unattached constructor never sets
                    // ParentTable or ParentRecord. Locking the database serializes writes from all
                    // of its fields.
                    lock (ParentTable.ParentDatabase)
                    {
                        ParentRecord.UpdateField(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the flags for this column
        /// </summary>
        public ColumnFlags Flags
        {
            get
            {
                // Reading the flags counts as an access, so every change made through Value also
                // refreshes LastAccess.
                this.LastAccess = DateTime.Now;
                return this.Column.Flags;
            }
        }

        /// <summary>
        /// Determines if the field can be converted to the specified type
        /// </summary>
        /// <typeparam name="T">The type to convert to</typeparam>
        /// <returns>True if the field can convert to T</returns>
        public bool CanConvertTo<T>()
        {
            // Only checks assignability of the runtime type; no conversion is attempted. A null
            // Value makes GetType throw.
            return typeof(T).IsAssignableFrom(this.Value.GetType());
        }

        /// <summary>
        /// Gets the value converted to the specified type
        /// </summary>
        /// <typeparam name="T">The type to convert this field to</typeparam>
        /// <returns>The value in the specified type</returns>
        /// <exception cref="InvalidCastException">Thrown if the type could not be converted to the specified type</exception>
        public T ConvertTo<T>()
        {
            if (!this.CanConvertTo<T>())
                throw new InvalidCastException("Cannot convert to the specified type");
            else
                return (T)this.Value;
        }

        /// <summary>
        /// Converts this field to the specified type, converting if need be
        /// </summary>
        /// <typeparam name="T">The type to convert to</typeparam>
        /// <returns>The field as the T type</returns>
        public T ForceConvertTo<T>()
        {
            if (this.Value == null)
            {
                return default(T);
            }
            else
            {
                return Converters.ForceConvertTo<T>(this);
            }
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            string text;
            if (this.Value == null)
            {
                text = "";
            }
            else
            {
                text = Converters.ConvertTo<string>(this);
            }
            return text;
        }

        /// <summary>
        /// Gets the last time the field was accessed/updated
        /// </summary>
        public DateTime LastAccess { get; private set; }

        /// <summary>
        /// Gets the current cache size. Note the a Convert.ToString() will typically allocate another block of the same type as Value
        /// </summary>
        public int CacheSize
        {
            get
            {
                // Three references at pointer size, plus the size of the value, plus 4. Text counts
                // two bytes a character, a byte array its length, DBNull nothing, a DateTime the 8
                // bytes of its ticks, and other values their marshalled size. For an Int32 value in
                // a 64-bit process: 8 + 8 + 8 + 4 + 4 = 32.
                return IntPtr.Size // parent table
                    + IntPtr.Size // parent record
                    + IntPtr.Size // column
                    + (this._value is string ? ((string)this._value).Length * 2
                        : this._value is byte[] ? ((byte[])this._value).Length
                        : this._value == null || this._value is DBNull ? 0
                        : this._value is DateTime ? sizeof(long)
                        : System.Runtime.InteropServices.Marshal.SizeOf(this._value)) // _value
                    + 4;
            }
        }

        public string ConvertTo()
        {
            if (this.Value == null)
                return "";
            else
                return Converters.ConvertTo(this.Column, this.Value);
        }
    }
}

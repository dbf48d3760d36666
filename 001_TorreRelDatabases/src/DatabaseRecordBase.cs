using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreRel.Databases {
    /// <summary>
    /// The database record object.
    /// </summary>
    public class DatabaseRecordBase {
        /// <summary>
        /// The constructor for <see cref="DatabaseRecordBase"/>.
        /// </summary>
        /// <param name="table">The database table object for this record to attach to.</param>
        internal DatabaseRecordBase(DatabaseTableBase table) {
            // This constructor leaves Fields empty and PrimaryKey unset; derived records fill both
            // from the parent table's columns.
            ParentTable = table;
            Fields      = new List<DatabaseFieldBase>();
        }

        /// <summary>
        /// The constructor for <see cref="DatabaseRecordBase"/>.
        /// </summary>
        /// <param name="fields">An array of the <see cref="DatabaseFieldBase"/> for this record.</param>
        public DatabaseRecordBase(params DatabaseFieldBase[] fields) {
            Fields = new List<DatabaseFieldBase>();
            Fields.AddRange(fields);
        }

        /// <summary>
        /// The constructor for <see cref="DatabaseRecordBase"/>.
        /// </summary>
        /// <param name="fields">The list of <see cref="DatabaseFieldBase"/> for this record.</param>
        public DatabaseRecordBase(List<DatabaseFieldBase> fields) {
            // The caller's list is kept by reference, so later changes on either side are shared.
            // ParentTable is set only by the internal constructor, and Remove depends on it.
            Fields = fields;
        }

        /// <summary>
        /// The parent <see cref="DatabaseTableBase"/> where this record belongs.
        /// </summary>
        public DatabaseTableBase ParentTable {
            get;
            protected set;
        }

        /// <summary>
        /// The primary key for this record.
        /// </summary>
        public DatabaseFieldBase PrimaryKey {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the field of this record.
        /// </summary>
        /// <param name="field">The field name.</param>
        /// <returns>Returns null / nothing if no field is found with the name <paramref name="field"/>.</returns>
        public DatabaseFieldBase this[string field] {
            get {
                foreach (DatabaseFieldBase f in Fields) {
                    // Names match case-insensitively under the invariant culture, and the first
                    // match wins if names repeat. LastAccess changes only when a field is found.
                    if (f.Column.Name.Equals(field, StringComparison.InvariantCultureIgnoreCase)) {
                        LastAccess = DateTime.Now;
                        return f;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Updates current record to the database.
        /// </summary>
        /// <returns>Returns true if the update is successful. False otherwise.</returns>
        public virtual bool Update() {
            // The base record has no storage to write to, so derived records override this.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Updates a field in this record.
        /// </summary>
        /// <param name="field">The field object to update.</param>
        /// <param name="newValue">The new value to use.</param>
        /// <returns>Returns true if the update is successful. False otherwise.</returns>
        public virtual bool UpdateField(DatabaseFieldBase field, object newValue) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes this record from the parent table.
        /// </summary>
        /// <returns>Returns true if the removal is successful. False otherwise.</returns>
        public virtual bool Remove() {
            // LastAccess is stamped before the removal, so it changes even when the removal
            // returns false.
            LastAccess = DateTime.Now;
            return ParentTable.RemoveRecord(this);
        }

        /// <summary>
        /// The <see cref="DatabaseFieldBase"/>
        /// </summary>
        public List<DatabaseFieldBase> Fields {
            get;
            protected set;
        }

        /// <summary>
        /// Datetime of the last record access;
        /// </summary>
        public DateTime LastAccess {
            get;
            protected set;
        }

        /// <summary>
        /// The cache size for this record.
        /// </summary>
        public int CacheSize {
            get {
                int size = 0;
                // The size is an estimate: 8 bytes plus two pointer sizes plus every field's
                // CacheSize. For example, a 64-bit process gives 8 + 2 * 8 = 24 bytes before the
                // fields.
                size += sizeof(long);
                size += 2 * IntPtr.Size;

                foreach (DatabaseFieldBase f in Fields) {
                    size += f.CacheSize;
                }

                return size;
            }
        }
    }
}

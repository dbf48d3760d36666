using System;
using System.Diagnostics.Contracts;

namespace TorreRel.Databases
{
    /// <summary>
    /// Allows the user to specify a selection criteria for use
    /// in a query
    /// </summary>
    public sealed class Selector
    {
        public Selector(string column, object value, Compare comparison = Compare.Equal)
        {
            Contract.Requires<ArgumentNullException>(column != null);
            Contract.Requires(value != null);
            // A selector built from a name has no column object; code reading Column must allow
            // for null.
            Column = null;
            ColumnName = column;
            Value = value;
            Comparison = comparison;
        }
        public Selector(DatabaseColumnBase column, object value, Compare comparison = Compare.Equal)
        {
            Contract.Requires<ArgumentNullException>(column != null);
            Contract.Requires(value != null);
            Column = column;
            // ColumnName is copied from the column at construction, so a later rename of the
            // column is not reflected.
            ColumnName = Column.Name;
            Value = value;
            Comparison = comparison;
        }
        /// <summary>
        /// Represents the column that's going to be used to select by
        /// </summary>
        public DatabaseColumnBase Column { get; private set; }
        /// <summary>
        /// The name of the database column that will be selected by
        /// </summary>
        public String ColumnName { get; private set; }
        /// <summary>
        /// The value to test for in the selection
        /// </summary>
        public object Value { get; private set; }
        /// <summary>
        /// The type of comparison to make
        /// </summary>
        public Compare Comparison { get; private set; }
        /// <summary>
        /// Represents the different methods of comparison that
        /// are available
        /// </summary>
        [Flags]
        public enum Compare
        {
            //Note that these values must remain in this specific order for backwards compatibility reasons
            Equal = 0,
            /// <summary>
            /// Greater, Less and Not take the values of G, L and N declared below: 1, 2 and 3.
            /// </summary>
            Greater = G,
            Less = L,
            /// <summary>
            /// With [Flags], N (3) equals G | L, so Not cannot be told apart from Greater combined
            /// with Less.
            /// </summary>
            Not = N,
            Like = 4,
            RegExp = 5,
            /// <summary>
            /// Equal is 0, so GE equals G (1) and LE equals L (2); testing for the Equal bit is
            /// always true.
            /// </summary>
            GE = G | Equal,
            LE = L | Equal,
            G = 1,
            L = 2,
            N = 3
        }
    }
}

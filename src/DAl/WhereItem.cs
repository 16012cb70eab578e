/*
 * Describes one filter condition: a column, a value, a comparison operator, an optional data
 * parameter, text to place before and after it, and the connector that links it to a neighbouring
 * condition. The three-argument constructor sets only the column, value and connector choice, so
 * the operator stays "=" and the surrounding text stays empty. Join is derived rather than stored
 * when no explicit connector is given.
 */
using System;
using System.Data;

namespace Talravan.DBUtility
{
    public class WhereItem
    {
        public WhereItem() { }

        public WhereItem(string column, object value,bool isand)
        {
            this._Column = column;
            this._Value = value;
            this._IsAnd = isand;
        }

        private string _Column;
        private object _Value;
        /// <summary>
        /// Defaults to equality, so an item built through either constructor compares with "="
        /// until Operate is changed.
        /// </summary>
        private string _Operate = "=";
        private IDbDataParameter _Pram = null;
        /// <summary>
        /// Defaults to false, so an item from the parameterless constructor joins with " or "
        /// unless IsAnd or Join is set.
        /// </summary>
        private bool _IsAnd = false;

        private string _JoinFront="";
        private string _JoinAfter="";
        private string _Join=null;

        public string Column
        {
            get { return _Column; }
            set { _Column = value; }
        }

        public object Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        public string Operate
        {
            get { return _Operate; }
            set { _Operate = value; }
        }

        public IDbDataParameter Pram
        {
            get { return _Pram; }
            set { _Pram = value; }
        }

        public bool IsAnd
        {
            get { return _IsAnd; }
            set { _IsAnd = value; }
        }

        public string JoinFront
        {
            get { return _JoinFront; }
            set { _JoinFront = value; }
        }
        public string JoinAfter
        {
            get { return _JoinAfter; }
            set { _JoinAfter = value; }
        }

        public string Join
        {
            get {
                // A non-empty Join set explicitly overrides IsAnd. Null or empty falls back to "
                // and " when IsAnd is true and " or " otherwise, both padded with spaces.
                if (String.IsNullOrEmpty(_Join))
                {
                    if (IsAnd) return " and ";
                    return " or ";
                }

                return _Join; 
            }
            set { _Join = value; }
        }


        
    }
}

/*
 * Holds one table or view reference: name, alias, id, image URL, a field type string and a
 * nullable field length, each a plain pass-through to a private field. An unset type holds 0,
 * which is neither Table (1) nor View (2).
 */
using System;

namespace MitaVel
{
    public class TableDefintion
    {
        public enum TableTypes { Table = 1, View = 2};

        private string _name;
        private string _alias;
        private string _id;
        private string _imageUrl;

        private string _dbFieldType;
        private Int32? _dbFieldLength;
        private const string ALIAS_SEPARATOR = "!";
        private const char ALIAS_SEPARATOR_CHAR = '!';

        public TableTypes type { get; set; }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string alias
        {
            get { return _alias; }
            set { _alias = value; }
        }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string imageUrl
        {
            get { return _imageUrl; }
            set { _imageUrl = value; }
        }

        public string DbFieldType
        {
            get { return _dbFieldType; }
            set { _dbFieldType = value; }
        }

        public Int32? DbFieldLength
        {
            get { return _dbFieldLength; }
            set { _dbFieldLength = value; }
        }

        public String QualifiedName 
        {
            get 
            { 
                // Returns name alone when alias is null, empty or exactly equal to name
                // (case-sensitive), otherwise name, a space and alias: Orders with o gives "Orders
                // o", and Orders with Orders gives "Orders".
                return string.IsNullOrEmpty(this.alias) ? this.name :
                    (this.alias == this.name ? this.name : this.name + " " + this.alias);
            } 
        }
    }
}

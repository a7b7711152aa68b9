/*
 * Record of one applied script, persisted through NHibernate, with every member virtual so
 * NHibernate can build proxies for it. Major, Minor and Revision are stored as given but read back
 * padded with zeros to 2, 2 and 4 characters. Version joins the padded parts into a string such as
 * "01.02.0003", which Compare uses to order records.
 */
using System;


namespace DbUpdater
{
    class SchemaVersion
    {
        private int _id;
        private string _major;
        private string _minor;
        private string _revision;
        private DateTime _updatedOn;
        private string _scriptName;

        public SchemaVersion()
        {
        }

        public virtual int Id
        {
            get { return _id; }
            set { _id = value;}
        }
        public virtual string Major
        { 
            get
            {
                // Reading before a value is set throws, since padding a null string fails.
                return _major.PadLeft(2, '0');
            }
            set
            {
                _major = value;
            }
        }
        public virtual string Minor
        {
            get
            {
                return _minor.PadLeft(2, '0');
            }
            set
            {
                _minor = value;
            }
        }
        public virtual string Revision
        {
            get
            {
                return _revision.PadLeft(4, '0');
            }
            set
            {
                _revision = value;
            }
        }

        public virtual DateTime UpdatedOn
        {
            get { return _updatedOn; }
            set { _updatedOn = value; }
        }

        public virtual string ScriptName
        {
            get { return _scriptName; }
            set { _scriptName = value; }
        }

        public virtual string Version
        {
          get
          {
            return string.Format("{0}.{1}.{2}", Major, Minor, Revision);
          }
        }

        /// <summary>
        /// Compares Version strings, so the order follows the numbers only while each part fits its
        /// width: "01.10.0000" sorts after "01.09.0005". An argument that is not a SchemaVersion
        /// becomes null and makes the call throw.
        /// </summary>
        public virtual int Compare(object toCompare)
        {
            SchemaVersion toCompareTo = toCompare as SchemaVersion;
            return this.Version.CompareTo(toCompareTo.Version);
        }

    }
}

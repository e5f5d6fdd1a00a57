/*
 * Groups ConfigItem entries under one node with a key string, a name and a value, each held in a
 * private field behind a plain get/set property.
 */
using System.Collections.Generic;

namespace SolmeRo.Config
{
    /// <summary>
    /// ñø½Úµã
    /// </summary>
    public class ConfigNode
    {
        private string nameInConfig;                //ÅäÖÃÎÄ¼þÐÐÊ×¹Ø¼ü×Ö
        /// <summary>
        /// Starts null, so assign a list before adding items; the setter keeps the caller's
        /// reference, so edits to that list show through ItemList.
        /// </summary>
        private List<ConfigItem> itemList;          //ÅäÖÃÏîÁÐ±í
        private string name;                        //½Úµã´òÓ¡Ãû³Æ
        private string value;                       //²î·ÖÅäÖÃÎÄ¼þ±£´æÖµ

        /// <summary>
        /// ÅäÖÃÎÄ¼þÐÐÊ×¹Ø¼ü×Ö
        /// </summary>
        public string NameInConfig
        {
            get { return nameInConfig; }
            set { nameInConfig = value; }
        }
        /// <summary>
        /// ÅäÖÃÏîÁÐ±í
        /// </summary>
        public List<ConfigItem> ItemList
        {
            get { return itemList; }
            set { itemList = value; }
        }
        /// <summary>
        /// ½Úµã´òÓ¡Ãû³Æ
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// ²î·ÖÅäÖÃÎÄ¼þ±£´æÖµ
        /// </summary>
        public string Value
        {
            get { return this.value; }
            // this.value is the field; the bare value is the setter's parameter.
            set { this.value = value; }
        }
    }
}

/*
 * Holds one configuration entry as a plain mutable record: an integer and five strings, each kept
 * in a private field and read or replaced through a matching property with no checks or
 * conversion.
 */
namespace SolmeRo.Config
{
    /// <summary>
    /// ÅäÖÃÏî
    /// </summary>
    public class ConfigItem
    {
        /// <summary>
        /// Nothing here initializes this, so it stays 0 until set, and a caller cannot tell an
        /// unassigned id from an explicit 0.
        /// </summary>
        private int idInPhone;                      //ÊÖ»úÏÔÊ¾±àºÅ
        /// <summary>
        /// The string fields start as null until their setters run, so readers should expect null
        /// for any property never assigned.
        /// </summary>
        private string stringInPhone;               //ÊÖ»úÏÔÊ¾×Ö·û´®        
        private string description;                 //ÅäÖÃÏîÃèÊö
        private string nameInConfig;                //ÅäÖÃÎÄ¼þÖÐ±êÊ¶·û
        private string modelVersion;                //ÊÊÓÃÐÍºÅ
        private string name;                        //ÅäÖÃ½Úµã´òÓ¡Ãû³Æ
        /// <summary>
        /// ÊÖ»úÏÔÊ¾±àºÅ
        /// </summary>
        public int IdInPhone
        {
            get { return idInPhone; }
            // Any int is accepted, including negatives and zero, because no range is enforced.
            set { idInPhone = value; }
        }
        /// <summary>
        /// ÊÖ»úÏÔÊ¾×Ö·û´®
        /// </summary>
        public string StringInPhone
        {
            get { return stringInPhone; }
            set { stringInPhone = value; }
        }
        /// <summary>
        /// ÅäÖÃÏîÃèÊö
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        /// <summary>
        /// ÅäÖÃÎÄ¼þÖÐ±êÊ¶·û
        /// </summary>
        public string NameInConfig
        {
            get { return nameInConfig; }
            set { nameInConfig = value; }
        }
        /// <summary>
        /// ÊÊÓÃÐÍºÅ
        /// </summary>
        public string ModelVersion
        {
            get { return modelVersion; }
            set { modelVersion = value; }
        }
        /// <summary>
        /// ÅäÖÃ½Úµã´òÓ¡Ãû³Æ
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}

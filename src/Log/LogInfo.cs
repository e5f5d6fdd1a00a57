namespace SolmeRo.Log
{
    /// <summary>
    /// One row of the operation log. Id and Time come from the database; a new entry sets only
    /// Operater, Action and Remark.
    /// </summary>
    public class LogInfo
    {
        public LogInfo()
        {
        }

        public LogInfo(int id, string time, string user, string action, string remark)
        {
            Id = id;
            Time = time;
            Operater = user;
            Action = action;
            Remark = remark;
        }

        public int Id { get; set; }
        public string Time { get; set; }
        public string Operater { get; set; }
        public string Action { get; set; }
        public string Remark { get; set; }
    }
}

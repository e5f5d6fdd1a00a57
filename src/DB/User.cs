namespace SolmeRo.DB
{
    /// <summary>
    /// One row of the users table; the Allow flags are stored as 1 and 0.
    /// </summary>
    public class User
    {
        /// <summary>
        /// administrator is 5, the priority InitDB gives the first account.
        /// </summary>
        public enum Priorities
        {
            user = 1,
            administrator = 5,
        }

        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Priority { get; set; }
        public bool AllowDiscovery { get; set; }
        public bool AllowUpgrade { get; set; }
        public bool AllowProvision { get; set; }
        public bool AllowReboot { get; set; }
        public bool AllowDelLog { get; set; }
        public bool AllowDelDev { get; set; }
        public bool AllowGridEdit { get; set; }
        public bool AllowSync { get; set; }
        public bool AllowReprovision { get; set; }
        public bool AllowPermissionEdit { get; set; }
    }
}

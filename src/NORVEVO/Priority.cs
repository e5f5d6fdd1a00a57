namespace SolmeRo.NORVEVO
{
    /// <summary>
    /// 消息优先级
    /// </summary>
    enum Priority
    {
        /// <summary>
        /// Higher numbers mean higher priority; 0 is not a named member.
        /// </summary>
        LOW = 1,
        MID = 2,
        HIGH = 3,
    }
}

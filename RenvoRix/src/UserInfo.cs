namespace RenvoRix
{
    /// <summary>
    /// One row of the enrolled-users list.
    /// </summary>
    public class UserInfo
    {
        public string UserName { get; set; }
        public string fingerCount { get; set; }
    }
}

namespace RenvoRix
{
    public static class SecureBio
    {
        /// <summary>
        /// The name under which the service's local-user record is listed.
        /// </summary>
        public const string UserName = "LocalUser";
    }
}

namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// Windows account (Domain\Username) and password for an access token.
    /// </summary>
    public class AccessTokenRequest
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class RefreshTokenRequest
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string RefreshToken { get; set; }
    }
}

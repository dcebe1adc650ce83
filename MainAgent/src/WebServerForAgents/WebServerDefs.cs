namespace MainAgent.WebServerForAgents
{
    public static class WebServerDefs
    {
        /// <summary>
        /// The bearer token of the client agents: they send it to the agents listener, and it is
        /// sent to them with every request.
        /// </summary>
        public const string AuthenticationToken = "<bearer-token>";
    }
}

namespace StubInstaller.Models
{
    /// <summary>
    /// One candidate API server endpoint along with its weight.
    /// </summary>
    public class APIServer
    {
        #region Properties
        /// <summary>
        /// gets or sets the endpoint to use when communicating with the api server.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the cost value of this api server. This represents the weighted value when deciding we wish to use this
        /// as the server endpoint.
        /// </summary>
        public int cost { get; set; }
        #endregion
    }
}

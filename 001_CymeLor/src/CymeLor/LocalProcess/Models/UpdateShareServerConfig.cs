namespace CymeLor.Models
{

    /// <summary>
    /// A null or empty Server means there is no share server. Server is matched against the machine
    /// name ignoring case.
    /// </summary>
    public class UpdateShareServerConfig
    {
        /// <summary>
        /// The machine name, or IP address of the machine where this service is "telling" the network about itself.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// The port of the machine that is the server.
        /// </summary>
        public int Port { get; set; }
    }
}

namespace ZalvaNor.YggBifrost.Networking {
    /// <summary>
    /// Interface to check if a communication to the backend server has already been established with valid credentials.
    /// </summary>
    public interface IBackendConnectionHolder {
        /// <summary>
        /// If all connection data is available, the connection can be established an this method gets checked to true.
        /// </summary>
        /// <returns>True if connection to the backend is currently up, false otherwise</returns>
        bool IsConnectedToBackend();
    }
}

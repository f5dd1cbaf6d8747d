namespace ZalvaNor.YggBifrost.Networking {
    /// <summary>
    /// The numeric values are shared codes, so existing members must keep their numbers; each
    /// comment holds the message shown for that code.
    /// </summary>
    public enum LicenseGenerationError
    {

        // No error.
        NoError = 0,
        
        // The credentials can not be authenticated. Please try logging in online again.
        NotAuthenticated = 1,
        
        // The license for the platform you are trying to activate could not be found.
        LicenseeNotFound = 2,
        
        // The contract of the license to activate has expired.
        ContractExpired = 3,
        
        // The maximum number of available launchers is currently active.
        // You need to close one launcher before you can launch this one.
        TooManyLaunchersActive = 4,
        
        // There was an internal backend error. Please try again later.
        InternalBackendError = 5
    }
}

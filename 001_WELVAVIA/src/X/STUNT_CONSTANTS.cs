namespace WELVAVIA.X
{
    /// <summary>
    /// Members share numbers, such as MAX_CONNECTION_ATTEMPTS and LOGIN_REQUIRED both being 1, so
    /// converting a number back to a name is ambiguous.
    /// </summary>
    enum STUNT_CONSTANTS
    {
        MAX_CONNECTION_ATTEMPTS = 1,

        FAILED_CONNECTION_DELAY = 500, //.5 seconds

        LOGIN_REQUIRED = 1,

        MAX_MAPPING_ATTEMPTS = 3,

        /// <summary>
        /// Three mapping attempts at this delay add at most 1.5 seconds of waiting.
        /// </summary>
        FAILED_MAPPING_DELAY = 500, //.5 second delay after each failed attempt

        MAPPING_SAMPLE_SIZE = 5,

        INDEPENDENT_ACCEPTABLE = 8,

        CONNECTION_ACCEPTABLE = 7,

        RETRY_DELAY = 3000 //3 seconds to retry to connect after disconnect
    };   
}

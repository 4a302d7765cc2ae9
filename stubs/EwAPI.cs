// Stand-in of the host program's API: its UI texts.
namespace EwAPI
{
    public enum EwErrorCode
    {
        k_EW_NO_ERROR
    }

    public enum EwUiCommonResourceText
    {
        k_EW_STR_ESD_CANNOT_CONNECT_TO_PLATFORM
    }

    /// <summary>
    /// Entry point of the host program's API.
    /// </summary>
    public class EwAPIX
    {
        /// <summary>
        /// Returns the host's UI text of an id.
        /// </summary>
        public string loadUiCommonString(EwUiCommonResourceText id, out EwErrorCode errorCode)
        {
            errorCode = EwErrorCode.k_EW_NO_ERROR;
            return "Cannot connect to the platform: check the connection information and try again.";
        }
    }
}

namespace Alvovio.GIR.GIRObjects
{
    /// <summary>
    /// Results of mounting images and of starting the shim service.
    /// </summary>
    public enum ErrorList
    {
        ERROR_SUCCESS = 0,
        ERROR_ENVIRONMENT_IS_NOT_64BIT,
        ERROR_SHIMSERVICE_PATH_NOT_FOUND,
        ERROR_SHIMSERVICE_32BIT_PATH_NOT_FOUND,
        ERROR_SHIMSERVICE_START_FAILED,
        ERROR_EXCHANGE_SETUP_INITALIZE_FAILED,
        ERROR_INSTALLING_VC_RUNTIME_FILE_64,
        ERROR_REDISTRIBUTED_VC_RUNTIME_FILE_64_IS_EXIST,
    }
}

namespace Common_Tools
{
    public enum Remote_Type
    {
        None,
        Win,
        Lin,
        /// <summary>
        /// Aliases share the value of Lin or Win, so they compare equal and parse to the same
        /// value.
        /// </summary>
        Unix = Lin,
        LINUX = Lin,
        WINDOWS = Win
    }

    public enum ServerType
    {
        IIS,
        Tomcat,
        ApacheNginx
    }

    public enum InstallationType
    {
        Jks,
        Pkcs12,
        KeyPlusCert,
        Crt = KeyPlusCert
    }

    public enum StoreType
    {
        JKS,
        PKCS12
    }

    //custom control codes of the "Pelrevo S3 Helper" service (ServiceController.ExecuteCommand takes 128-255)
    public enum ServiceCommand
    {
        Install = 128,
        GetDesktop,
        Bind,
        CSR
    }
}

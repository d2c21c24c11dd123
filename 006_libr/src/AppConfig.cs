namespace lib_00
{
    public class AppConfig
    {
        // Base folder of CfdiUtil.WriteLogFile's logs.
        public static string disco = ".";
    }
}

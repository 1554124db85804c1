namespace TempReport.API
{
    /// <summary>
    /// One gateway as getGateways reads it from the GatewaysEx table.
    /// </summary>
    public class GatewayInfo
    {
        public string Mac { get; private set; }
        public string Name { get; private set; }
        public string IpAddress { get; private set; }

        public GatewayInfo(string mac, string name, string ipaddress)
        {
            Mac = mac;
            Name = name;
            IpAddress = ipaddress;
        }
    }
}

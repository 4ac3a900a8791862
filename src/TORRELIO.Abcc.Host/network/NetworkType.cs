namespace TORRELIO.Abcc.Host.network
{
    public enum NetworkType : ushort
    {
        /// <summary>
        /// Reserved
        /// </summary>
        Reserved = 0,

        /// <summary>
        /// Profibus DP-V0
        /// </summary>
        ProfibusDPV0 = 1,

        /// <summary>
        /// Profibus FMS
        /// </summary>
        ProfibusFMS = 2,

        /// <summary>
        /// Profibus Combi Slave
        /// </summary>
        ProfibusCombiSlave = 3,

        /// <summary>
        /// Profibus for Intrinsic Applications in Process Automation
        /// </summary>
        ProfibusForIntrinsicApplicationsInProcessAutomation = 4,

        /// <summary>
        /// Profibus DP-V1
        /// </summary>
        ProfibusDPV1 = 5,

        /// <summary>
        /// MPI
        /// </summary>
        MPI = 6,

        /// <summary>
        /// Interbus
        /// </summary>
        InterBus = 16,

        /// <summary>
        /// Interbus 2 Mbps
        /// </summary>
        InterBus2Mbps = 17,

        /// <summary>
        /// LonWorks
        /// </summary>
        LonWorks = 21,

        /// <summary>
        /// CANopen
        /// </summary>
        CANopen = 32,

        /// <summary>
        /// Generic CAN
        /// </summary>
        GenericCAN = 33,

        /// <summary>
        /// DeviceNet
        /// </summary>
        DeviceNet = 37,

        /// <summary>
        /// Sds Honeywell
        /// </summary>
        SdsHoneywell = 48,

        /// <summary>
        /// FIP IO
        /// </summary>
        FIPIO = 53,

        /// <summary>
        /// Modbus Plus
        /// </summary>
        ModbusPlus = 64,

        /// <summary>
        /// Modbus RTU
        /// </summary>
        ModbusRTU = 69,

        /// <summary>
        /// Sattbus
        /// </summary>
        Sattbus = 80,

        /// <summary>
        /// REMOTE IO
        /// </summary>
        RemoteIO = 85,

        /// <summary>
        /// P-NET
        /// </summary>
        PNET = 96,

        /// <summary>
        /// ControlNET
        /// </summary>
        ControlNet = 101,

        /// <summary>
        /// Fieldbus Foundation
        /// </summary>
        FieldbusFoundation = 112,

        /// <summary>
        /// Modbus TCP
        /// </summary>
        ModbusTcp = 128,

        /// <summary>
        /// Ethernet/IP
        /// </summary>
        EthernetIDA = 129,

        /// <summary>
        /// Modbus TCP with web
        /// </summary>
        ModbusTcpWeb = 130,

        /// <summary>
        /// EtherNet/IP-Modbus TCP IT
        /// </summary>
        EtherNetIpModbusTcpIt = 131,

        /// <summary>
        /// PROFINET IO
        /// </summary>
        ProfinetIO = 132,

        /// <summary>
        /// EtherNet/IP
        /// </summary>
        EtherNetIP = 133,

        /// <summary>
        /// FL-net
        /// </summary>
        FLNET = 134,

        /// <summary>
        /// EtherCAT
        /// </summary>
        EtherCAT = 135,

        /// <summary>
        /// POWERLINK
        /// </summary>
        POWERLINK = 136,

        /// <summary>
        /// PROFINET IRT
        /// </summary>
        ProfinetIRT = 137,

        /// <summary>
        /// CClink
        /// </summary>
        CCLink = 144,

        /// <summary>
        /// ASInterface
        /// </summary>
        ASInterface = 145,

        /// <summary>
        /// Modbus TCP 2-port 10 Mbit
        /// </summary>
        ModbusTcp2port10Mbit = 146,

        /// <summary>
        /// Modbus TCP-IT 2-port
        /// </summary>
        ModbusTcpIt2port = 147,

        /// <summary>
        /// EtherNet/IP-Modbus TCP-IT 2-port
        /// </summary>
        EtherNetIpModbusTcpIt2port = 148,

        /// <summary>
        /// CompoNet
        /// </summary>
        CompoNet = 149,

        /// <summary>
        /// PROFINET IO 2-port
        /// </summary>
        ProfinetIO2port = 150,

        /// <summary>
        /// SERCOS II
        /// </summary>
        SercosII = 151,

        /// <summary>
        /// SERCOS III
        /// </summary>
        SercosIII = 152,

        /// <summary>
        /// BACnet/MS-TP
        /// </summary>
        BACnetMSTP = 153,

        /// <summary>
        /// BACnet/IP
        /// </summary>
        BACnetIP = 154,

        /// <summary>
        /// EtherNet/IP with beacon based device level ring 2-port
        /// </summary>
        EtherNetIpBeaconBased2port = 155,

        /// <summary>
        /// EtherNet/IP 2-port
        /// </summary>
        EtherNetIp2port = 156,

        /// <summary>
        /// PROFINET IRT Fiber optic
        /// </summary>
        ProfinetIrtFiberOptic = 157,

        /// <summary>
        /// CC-Link IE-Field Network
        /// </summary>
        CCLinkIeFieldNetwork = 158,

        /// <summary>
        /// POWERLINK 2-port
        /// </summary>
        POWERLINK2port = 159,

        /// <summary>
        /// PROFINET IRT MC
        /// </summary>
        ProfinetIrtMC = 160,

        /// <summary>
        /// Profisafe for PROFINET
        /// </summary>
        ProfisafeForProfinet = 161,

        /// <summary>
        /// TCP/IP with VSE
        /// </summary>
        TcpIpVse = 162,

        /// <summary>
        /// Common Ethernet 2-port
        /// </summary>
        CommonEthernet2Port = 163,

        /// <summary>
        /// ABCC Verification Tool
        /// </summary>
        AbccVerificationTool = 164,

        /// <summary>
        /// CIP Safety on EtherNet/IP
        /// </summary>
        CipSafetyOnEtherNetIP = 165,

        /// <summary>
        /// FSoE on EtherCAT
        /// </summary>
        FunctionalSafetyOverEtherCAT = 166,

        /// <summary>
        /// Ethernet (Ethernet Switch)
        /// </summary>
        Ethernet = 167,

        /// <summary>
        /// Ethernet/IP - Vendor Specific (VIP)
        /// </summary>
        EthernetVIP = 0x200
    }
}

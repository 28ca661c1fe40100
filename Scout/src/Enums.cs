namespace Scout
{
    /// <summary>
    /// The product whose site ScoutPlus runs against; Local when no admin snap-in is found.
    /// </summary>
    public enum RunType
    {
        Local,
        XA60,
        XA65,
        XD4,
        XD5,
        XD7,
        XDC
    }

    /// <summary>
    /// Run flags of the program.
    /// </summary>
    public enum RunFlag
    {
        None
    }

    /// <summary>
    /// State of ScoutPlus; the trace states are handed to Record.
    /// </summary>
    public enum ScoutStateType
    {
        ScoutStateNull,
        ScoutStateCollect,
        ScoutStateTraceStart,
        ScoutStateTraceStop
    }

    /// <summary>
    /// Role of a machine of the site.
    /// </summary>
    public enum VirtualMachineType
    {
        XAServer,
        Controller,
        Vda,
        ServerVda,
        Unsupported,
        Local
    }

    /// <summary>
    /// Checks made on a machine; the values index CXDataMachine.ServerStatus, so they run from zero
    /// with no gaps.
    /// </summary>
    public enum ServerCheckItem
    {
        CdfProvider = 0,
        WinrmCheck,
        PSVersion
    }

    /// <summary>
    /// Collect mode of the service interface.
    /// </summary>
    public enum CallHomeType
    {
        TrickleFeed,
        CallHome
    }

    /// <summary>
    /// Proxy choice of the settings.
    /// </summary>
    public enum ProxyType
    {
        NoProxy,
        IeSetting,
        UserSetting
    }
}

using System;

namespace Telbetec.FiStore.PrinterChannel
{
    /// <summary>
    /// Результат операцій каналу принтера.
    /// </summary>
    public enum PrintChannelExcept
    {
        Success = 0,
        SerialPortNotCreated,
        PortParameterIncorrect,
        PortAlreadyOpened,
        PortNotOpened,
        PortAlreadyClosed,
        TreadNotStarted,
        WriteError,
        ReadedPacketEmpty,
        ReadedPacketNotFinished
    }

    /// <summary>
    /// Події порту, про які канал повідомляє свого командера.
    /// </summary>
    public enum ComPortEventType
    {
        WakeThread = 0,
        OutputCompleted,
        OutputTimeOut
    }

    /// <summary>
    /// Обробник повідомлень від каналу принтера.
    /// </summary>
    public interface IPrintChannelNote
    {
        int NotifyComPortEvent(ComPortEventType Event);
    }

    /// <summary>
    /// Канал до фіскального принтера: відкриття порту, запис команд і читання відповідей.
    /// </summary>
    public interface IPrintChannel
    {
        void AdviseCommander(IPrintChannelNote Commander);
        void UnadviseCommander();
        PrintChannelExcept Open(string PortName);
        PrintChannelExcept Close();
        bool IsOpened { get; }
        PrintChannelExcept Read(out string Data);
        PrintChannelExcept Write(string Data, int TimeOut);
        Exception LastException { get; }
    }
}

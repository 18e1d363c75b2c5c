namespace UniMagSDK_Desktop {
    public enum TaskType { None, Connect, SwipeDetect, SendCommand, AutoConfig }

    public enum TaskEventType { Started, Success, Timeout }

    public enum TaskEventArgsKey { eventMessage, readBuffer, commandType, commandResponse, jackProfile }

    public enum ReaderType { Unimag_II }

    /// <summary>
    /// The commands the SDK sends to the reader; each goes out as STX, the command code, ETX.
    /// </summary>
    public enum CommandType { Activate = 0x01, EnableSwipe = 0x02 }
}

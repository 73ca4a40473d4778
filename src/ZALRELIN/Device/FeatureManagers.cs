namespace ZALRELIN.Device
{
    // The feature modules of a connected phone. Nothing in this library calls a member of them.
    public interface IFileManager { }
    public interface IAppManager { }
    public interface IContactManager { }
    public interface ISmsManager { }
    public interface ICallManager { }
    public interface ICalendarManager { }
    public interface IFtpManager { }
    public interface IPhotoManager { }
    public interface IMusicManager { }
    public interface IVideoManager { }
    public interface IMediaLibManager { }
    public interface IWipeManager { }
    public interface IScanManager { }
    public interface IPrivacyManager { }
    public interface IDaemonManager { }
    public interface IRootManager { }
    public interface IDataStatistics { }
    public interface IStorageSpaceInfos { }
    public interface IDeviceSettings { }
}

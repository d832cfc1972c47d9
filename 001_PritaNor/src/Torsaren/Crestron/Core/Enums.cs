/*
 * Names the values that the session passes around: the operations callers queue, the error kinds
 * that results carry, connection phases, device families, work modes and queue priorities.
 */
namespace Torsaren.Crestron.Core {
/// <summary>
/// Every operation a caller can queue. The numbers travel over SIMPL+ and the validation console, so
/// the values the callers use are fixed here.
/// </summary>
public enum DeviceOperation {
 /// <summary>
 /// QsysOperations uses these member names as POST paths. Renaming a member therefore changes the
 /// device route as well as the name that callers see.
 /// </summary>
 Login=0, Info=1, GetHostname=2, GetWorkMode=3, GetStatus=4, SetWorkMode=5, SetMode=6, GetSources=7, GetPresets=8, ChangeSource=9,
 SetOutput=10, Discover=11, ReadDiscoveryServer=12, GetEncoderSources=13, GetHbStatus=14, GetHbState=15, GetHxState=16, GetDecoderMode=17,
 AddPreview=18, RecallPreset=19, RemovePreview=20, GetOutputs=21, SetOutputInterface=22, GetOutputAudio=23, GetPtz=24, Network=25,
 ReadNetwork=26, GetTally=27, ReadDeviceInfo=28, GetServerInfo=29, ReadSystemMaintenance=30, SetPtz=31, GetUpgrade=32, GetHbType=33,
 GetEncodingMode=34, GetNdiHbConfig=35, GetNdiHxConfig=36, SetHbConfig=37, SetHxConfig=38, SetTally=39, GetInputAudio=40,
 GetOutputResolutions=41, GetVideoInputs=42, GetAudioInputs=43, GetOutputSummary=44, N6GetOutput=45, RemoveOutputSource=46, Reboot=47,
 GetDecoderEdid=48, GetEncoderCapture=49, HdmiAudioGain=50, SetHbType=51, SetFourKOutput=52, LoadCanvas=53, SelectSource=54,
 RecallPreview=55, SetLayout=56, ClearWindow=57, AddPreviewSource=58, RecordStatus=59, GetStorage=60, StartAll=61, StopAll=62,
 StartRecordChannel=63, StopRecordChannel=64, RenameRecordChannel=65, SetAudioInputs=66, SetEncodingMode=67, SetDeviceName=68,
 SetVideoInput=69, SetHostname=70, SelectVideoInput=71, SetOutputResolution=72, SetAudioInput=73, SetAudioOut=74, SetHxIdentity=75,
 SetHbIdentity=76, SetHxEncoder=77, SetHbEncoder=78, SetAudioEncoder=79, SetStreamEnabled=80, SetNetEncoder=81, SetOutputAudio=82,
 /// <summary>
 /// ReadQsys is the combined read of all sections. IsRead treats it as a read even though it is not
 /// in the Sections table.
 /// </summary>
 ReadQsys=83
}
/// <summary>
/// The values after None are numbered implicitly from 1 to 11, in order, so inserting a member
/// shifts the number of every member after it.
/// </summary>
public enum CanonicalError { None=0, InvalidParameter, Offline, Unsupported, SessionConflict, AuthenticationFailed, Timeout, TlsFailure, Transport, DeviceRejected, VerificationFailed, Superseded }
/// <summary>
/// Offline is the phase of a fresh state and the only phase that Poll reconnects from.
/// </summary>
public enum ConnectionPhase { Offline=0, Connecting, Online, AuthFailed }
/// <summary>
/// Auto means "detect from the model" when used as an override, and "no family found" when returned
/// by detection.
/// </summary>
public enum AdapterFamily { Auto=0, N5N6, N50N60, U4, D350, CubeR1 }
public enum WorkMode { Unknown=0, Encode, Decode }
/// <summary>
/// The order is significant: Pump sorts by descending value, so High runs first.
/// </summary>
public enum QueuePriority { Low, Normal, High }
}

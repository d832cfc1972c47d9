/*
 * Declares the callback signatures through which the PritaNor code hands device state to the
 * Crestron SIMPL side. Each delegate returns void and takes only ushort and SimplSharpString
 * parameters, so text travels as SimplSharpString and every number or flag travels as an unsigned
 * 16-bit value. The signatures group into whole-device reports (identity, system load, connection
 * phase), per-slot rows (outputs, windows, dock outputs, presets), and paging headers that go with
 * those rows. Some signatures carry a JSON string alongside the typed fields.
 */
namespace PritaNor;

/// <summary>
/// Passes an operation code with a JSON text payload whose parameter is named sanitizedJson; the
/// signature itself puts no limit on the text's length or content.
/// </summary>
public delegate void TorsarenDataCallback(ushort operation,Crestron.SimplSharp.SimplSharpString sanitizedJson);
/// <summary>
/// Identity fields arrive as strings, while mode and revision are the only numeric values here.
/// </summary>
public delegate void TorsarenDeviceCallback(Crestron.SimplSharp.SimplSharpString model,Crestron.SimplSharp.SimplSharpString hostname,Crestron.SimplSharp.SimplSharpString firmware,Crestron.SimplSharp.SimplSharpString hardware,Crestron.SimplSharp.SimplSharpString serialNumber,ushort mode,ushort revision);
public delegate void TorsarenOutputCallback(ushort index,Crestron.SimplSharp.SimplSharpString id,Crestron.SimplSharp.SimplSharpString type,ushort connected,Crestron.SimplSharp.SimplSharpString configuredResolution,Crestron.SimplSharp.SimplSharpString actualResolution);
public delegate void TorsarenEncoderCallback(ushort inputSignal,Crestron.SimplSharp.SimplSharpString inputSource,Crestron.SimplSharp.SimplSharpString resolution,Crestron.SimplSharp.SimplSharpString frameRate,Crestron.SimplSharp.SimplSharpString codec,ushort bitrate,ushort hbActive,ushort hxActive,ushort connections,Crestron.SimplSharp.SimplSharpString status);
/// <summary>
/// Uses the same operation code as the data callback, plus a success flag, an error code and a
/// message, all in a single call.
/// </summary>
public delegate void TorsarenOperationCallback(ushort operation,ushort success,ushort errorCode,Crestron.SimplSharp.SimplSharpString errorMessage);
/// <summary>
/// Every reading is a ushort, so percentages and the Celsius temperature can only be whole
/// non-negative numbers.
/// </summary>
public delegate void TorsarenSystemCallback(ushort cpuPercent,ushort memoryPercent,ushort diskPercent,ushort temperatureC,ushort maintenanceEnabled);
public delegate void TorsarenPresetCallback(ushort index,ushort id,Crestron.SimplSharp.SimplSharpString name,ushort current);
/// <summary>
/// Page header for a paged list: kind tells lists apart, page and pages give the position, and
/// count gives the item total.
/// </summary>
public delegate void TorsarenListPageCallback(ushort kind,ushort page,ushort pages,ushort count);
/// <summary>
/// Row for the same paged lists, with kind repeated so a receiver can match each row to the header
/// of that kind; slot is the row's place on the page.
/// </summary>
public delegate void TorsarenListRowCallback(ushort kind,ushort slot,Crestron.SimplSharp.SimplSharpString id,Crestron.SimplSharp.SimplSharpString name,Crestron.SimplSharp.SimplSharpString detail,ushort loaded,ushort status);
public delegate void TorsarenPresetSlotCallback(ushort slot,ushort id,Crestron.SimplSharp.SimplSharpString name,ushort loaded,ushort current);
/// <summary>
/// Preset paging header that also reports the current preset's id and name, with currentValid
/// saying whether that current preset is usable.
/// </summary>
public delegate void TorsarenPresetPageCallback(ushort page,ushort pages,ushort count,ushort currentId,ushort currentValid,Crestron.SimplSharp.SimplSharpString currentName);
public delegate void TorsarenPresetPendingCallback(ushort id,ushort active);
public delegate void TorsarenRecordCallback(ushort recording,ushort storageReady,ushort storageFreeMb,Crestron.SimplSharp.SimplSharpString status);
public delegate void TorsarenCubeRecordHandler(ushort valid,ushort recording,ushort saving,ushort channelsValid,ushort count,ushort mode);
/// <summary>
/// Cube source paging header; unlike the list page callback it has no kind, so it serves a single
/// list.
/// </summary>
public delegate void TorsarenCubeSourcePageHandler(ushort page,ushort pages,ushort count);
public delegate void TorsarenCubeSourceRowHandler(ushort slot,ushort loaded,Crestron.SimplSharp.SimplSharpString name,Crestron.SimplSharp.SimplSharpString address,Crestron.SimplSharp.SimplSharpString group);
/// <summary>
/// Joins a valid flag, a count and the selected disk with a JSON text, like the data callback.
/// </summary>
public delegate void TorsarenCubeStorageHandler(ushort valid,ushort count,Crestron.SimplSharp.SimplSharpString selectedDisk,Crestron.SimplSharp.SimplSharpString sanitizedJson);
public delegate void TorsarenCubeChannelHandler(ushort channel,ushort present,ushort recording,Crestron.SimplSharp.SimplSharpString name,Crestron.SimplSharp.SimplSharpString source,Crestron.SimplSharp.SimplSharpString address,Crestron.SimplSharp.SimplSharpString duration);
/// <summary>
/// The widest signature, with thirteen parameters; online, bitrate and the audio values are
/// numbers, and the rest are text.
/// </summary>
public delegate void TorsarenDecoderCallback(Crestron.SimplSharp.SimplSharpString sourceId,Crestron.SimplSharp.SimplSharpString sourceName,Crestron.SimplSharp.SimplSharpString sourceUrl,ushort online,Crestron.SimplSharp.SimplSharpString sourceType,Crestron.SimplSharp.SimplSharpString resolution,Crestron.SimplSharp.SimplSharpString frameRate,Crestron.SimplSharp.SimplSharpString codec,ushort bitrate,ushort audioSampling,ushort audioChannels,Crestron.SimplSharp.SimplSharpString status,Crestron.SimplSharp.SimplSharpString warning);
public delegate void TorsarenTallyCallback(ushort program,ushort preview);
public delegate void TorsarenWindowCallback(ushort slot,ushort positionId,Crestron.SimplSharp.SimplSharpString sourceId,Crestron.SimplSharp.SimplSharpString sourceName,Crestron.SimplSharp.SimplSharpString resolution,ushort status);
/// <summary>
/// Temperature and uptime arrive here as strings, unlike the numeric temperature in the system
/// callback.
/// </summary>
public delegate void TorsarenDockStatusCallback(Crestron.SimplSharp.SimplSharpString fourK,Crestron.SimplSharp.SimplSharpString gain,Crestron.SimplSharp.SimplSharpString uptime,Crestron.SimplSharp.SimplSharpString temperature,ushort anonymous);
public delegate void TorsarenDockOutputCallback(ushort slot,Crestron.SimplSharp.SimplSharpString id,ushort present,ushort connected,ushort audio,Crestron.SimplSharp.SimplSharpString configured,Crestron.SimplSharp.SimplSharpString actual,Crestron.SimplSharp.SimplSharpString color,Crestron.SimplSharp.SimplSharpString codec,ushort usbPort,Crestron.SimplSharp.SimplSharpString sampleRate,Crestron.SimplSharp.SimplSharpString channels);
public delegate void TorsarenDockResolutionCallback(ushort slot,Crestron.SimplSharp.SimplSharpString resolution,ushort allowed);
public delegate void TorsarenDockPresetStatusCallback(ushort slot,Crestron.SimplSharp.SimplSharpString status);
/// <summary>
/// Reports a connection phase with the authentication flag and an error code and message in a
/// single call.
/// </summary>
public delegate void TorsarenConnectionCallback(ushort phase,ushort authenticated,Crestron.SimplSharp.SimplSharpString adapter,ushort errorCode,Crestron.SimplSharp.SimplSharpString errorMessage);
public delegate void TorsarenCanvasCallback(Crestron.SimplSharp.SimplSharpString outputId,ushort layoutId,ushort positionId,Crestron.SimplSharp.SimplSharpString streamId,Crestron.SimplSharp.SimplSharpString streamName,Crestron.SimplSharp.SimplSharpString resolution,ushort present,ushort live);

// Replacement of the Vortice.MediaFoundation package, which the package registry does not serve.
// It holds only the members that Vidrion's Mp4Writer and RecordingSession call. Each one calls
// Media Foundation itself, the exports of mfplat.dll and mfreadwrite.dll and the COM methods
// through their vtable slots, so it works on Windows only; a failed HRESULT throws through
// Result.CheckError.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    // MF_VERSION: MF_SDK_VERSION (2) in the high word, MF_API_VERSION (0x70) in the low word.
    private const int Version = 0x0002_0070;

    /// <summary>Starts Media Foundation; <paramref name="lite"/> starts it without the socket
    /// library (MFSTARTUP_LITE), otherwise in full (MFSTARTUP_FULL).</summary>
    public static Result MFStartup(bool lite) => new(Native.MFStartup(Version, lite ? 1 : 0));

    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        Native.MFCreateAttributes(out var pointer, (uint)initialSize).Check();
        return new IMFAttributes(pointer);
    }

    public static IMFMediaType MFCreateMediaType()
    {
        Native.MFCreateMediaType(out var pointer).Check();
        return new IMFMediaType(pointer);
    }

    /// <summary>The sink writer chooses the container from the extension of <paramref name="url"/>
    /// when <paramref name="byteStream"/> is null.</summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes)
    {
        Native.MFCreateSinkWriterFromURL(url, byteStream?.NativePointer ?? 0, attributes?.NativePointer ?? 0,
            out var pointer).Check();
        return new IMFSinkWriter(pointer);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        Native.MFCreateMemoryBuffer((uint)maxLength, out var pointer).Check();
        return new IMFMediaBuffer(pointer);
    }

    public static IMFSample MFCreateSample()
    {
        Native.MFCreateSample(out var pointer).Check();
        return new IMFSample(pointer);
    }

    internal static void Check(this int hr) => new Result(hr).CheckError();

    private static class Native
    {
        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateAttributes(out nint attributes, uint initialSize);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateMediaType(out nint mediaType);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateSample(out nint sample);

        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint sinkWriter);
    }
}

/// <summary>IMFAttributes; slots 0-2 are IUnknown's.</summary>
public class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    /// <summary>IMFAttributes::SetUINT32.</summary>
    public unsafe void Set(Guid key, uint value)
        => ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value).Check();

    /// <summary>IMFAttributes::SetUINT64.</summary>
    public unsafe void Set(Guid key, ulong value)
        => ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value).Check();

    /// <summary>IMFAttributes::SetGUID.</summary>
    public unsafe void Set(Guid key, Guid value)
        => ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value).Check();
}

/// <summary>IMFMediaType, whose own methods follow IMFAttributes' 33 slots.</summary>
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

/// <summary>IMFSample; its own methods start at slot 33, after IMFAttributes'.</summary>
public class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    /// <summary>IMFSample::SetSampleTime, in 100-ns units.</summary>
    public unsafe long SampleTime
    {
        set => ((delegate* unmanaged[Stdcall]<nint, long, int>)this[36])(NativePointer, value).Check();
    }

    /// <summary>IMFSample::SetSampleDuration, in 100-ns units.</summary>
    public unsafe long SampleDuration
    {
        set => ((delegate* unmanaged[Stdcall]<nint, long, int>)this[38])(NativePointer, value).Check();
    }

    /// <summary>IMFSample::AddBuffer; the sample takes its own reference to the buffer.</summary>
    public unsafe void AddBuffer(IMFMediaBuffer buffer)
        => ((delegate* unmanaged[Stdcall]<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer).Check();
}

public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    /// <summary>IMFMediaBuffer::Lock.</summary>
    public unsafe void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint data;
        uint max, current;
        ((delegate* unmanaged[Stdcall]<nint, nint*, uint*, uint*, int>)this[3])(NativePointer, &data, &max, &current).Check();
        buffer = data;
        maxLength = (int)max;
        currentLength = (int)current;
    }

    /// <summary>IMFMediaBuffer::Unlock.</summary>
    public unsafe void Unlock()
        => ((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer).Check();

    /// <summary>IMFMediaBuffer::SetCurrentLength, in bytes.</summary>
    public unsafe int CurrentLength
    {
        set => ((delegate* unmanaged[Stdcall]<nint, uint, int>)this[6])(NativePointer, (uint)value).Check();
    }
}

public class IMFSinkWriter : ComObject
{
    public IMFSinkWriter(nint nativePtr) : base(nativePtr) { }

    /// <summary>IMFSinkWriter::AddStream; returns the index of the new stream.</summary>
    public unsafe int AddStream(IMFMediaType targetMediaType)
    {
        uint index;
        ((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)this[3])(NativePointer, targetMediaType.NativePointer, &index).Check();
        return (int)index;
    }

    /// <summary>IMFSinkWriter::SetInputMediaType; <paramref name="encodingParameters"/> may be null.</summary>
    public unsafe void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => ((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)this[4])(NativePointer, (uint)streamIndex,
            inputMediaType.NativePointer, encodingParameters?.NativePointer ?? 0).Check();

    /// <summary>IMFSinkWriter::BeginWriting.</summary>
    public unsafe void BeginWriting()
        => ((delegate* unmanaged[Stdcall]<nint, int>)this[5])(NativePointer).Check();

    /// <summary>IMFSinkWriter::WriteSample.</summary>
    public unsafe void WriteSample(int streamIndex, IMFSample sample)
        => ((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)this[6])(NativePointer, (uint)streamIndex, sample.NativePointer).Check();

#pragma warning disable CS0465 // the Media Foundation method's own name; it is not a destructor
    /// <summary>IMFSinkWriter::Finalize, which completes the file.</summary>
    public unsafe void Finalize()
        => ((delegate* unmanaged[Stdcall]<nint, int>)this[11])(NativePointer).Check();
#pragma warning restore CS0465
}

public static class SinkWriterAttributeKeys
{
    /// <summary>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS</summary>
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    /// <summary>MF_SINK_WRITER_DISABLE_THROTTLING</summary>
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    /// <summary>MFVideoFormat_RGB32, from D3DFMT_X8R8G8B8 (22).</summary>
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    /// <summary>MFAudioFormat_AAC, from WAVE_FORMAT_MPEG_HEAAC (0x1610).</summary>
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71");
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
}

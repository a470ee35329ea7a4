// Stand-in for the Vortice.DXGI, Vortice.Direct3D11, Vortice.Direct3D and Vortice.Mathematics
// packages, compiled into the program. The registry serves only Vortice 3.8.3, which targets net8+,
// and DirectX is a device that does not exist under Mono on Linux. This holds only the members
// DxgiCapture.cs calls. It finds no DirectX output: the factory reports no adapter, so
// DxgiCapture throws its own "not found" error and the program keeps GDI capture. Members that can
// only be reached through an adapter or output therefore throw NotSupportedException.
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Mathematics
{
    // The real Result is SharpGen.Runtime.Result. DxgiCapture never names it, so it sits here,
    // where it also gives the Vortice.Mathematics import in DxgiCapture a namespace to find.
    internal readonly struct Result
    {
        internal Result(int code) => Code = code;
        public int Code { get; }
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;
        public void CheckError() { if (Failure) throw new COMException("DirectX call failed.", Code); }
    }
}

namespace Vortice.Direct3D
{
    internal enum DriverType { Unknown = 0 }
    internal enum FeatureLevel { Level_10_0 = 0xA000, Level_11_0 = 0xB000 }
}

namespace Vortice.DXGI
{
    internal static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)new IDXGIFactory1();
    }

    internal class IDXGIFactory1 : IDisposable
    {
        // DXGI_ERROR_NOT_FOUND for every index: this machine has no DirectX adapter.
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = null!;
            return new Result(unchecked((int)0x887A0002));
        }
        public void Dispose() { }
    }

    internal sealed class IDXGIAdapter1 : IDisposable
    {
        public Result EnumOutputs(uint index, out IDXGIOutput output) => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal enum ModeRotation { Unspecified, Identity, Rotate90, Rotate180, Rotate270 }

    internal struct OutputDescription
    {
        public string DeviceName { get; set; }
        public ModeRotation Rotation { get; set; }
    }

    internal sealed class IDXGIOutput : IDisposable
    {
        public OutputDescription Description => throw new NotSupportedException();
        public T QueryInterface<T>() => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal sealed class IDXGIOutput1 : IDisposable
    {
        public IDXGIOutputDuplication DuplicateOutput(ID3D11Device device) => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal struct OutduplFrameInfo { }

    internal sealed class IDXGIOutputDuplication : IDisposable
    {
        public Result AcquireNextFrame(uint timeout, out OutduplFrameInfo frame, out IDXGIResource resource) => throw new NotSupportedException();
        public void ReleaseFrame() => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal sealed class IDXGIResource : IDisposable
    {
        public T QueryInterface<T>() => throw new NotSupportedException();
        public void Dispose() { }
    }
}

namespace Vortice.Direct3D11
{
    internal enum DeviceCreationFlags { BgraSupport = 0x20 }
    internal enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    internal enum CpuAccessFlags { Write = 0x10000, Read = 0x20000 }
    internal enum MapMode { Read = 1 }

    internal static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter1 adapter, DriverType driver, DeviceCreationFlags flags, FeatureLevel[] levels, out ID3D11Device device, out ID3D11DeviceContext context) => throw new NotSupportedException();
    }

    internal struct Texture2DDescription
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public ResourceUsage Usage { get; set; }
        public uint BindFlags { get; set; }
        public CpuAccessFlags CPUAccessFlags { get; set; }
        public uint MiscFlags { get; set; }
    }

    internal struct MappedSubresource
    {
        public nint DataPointer { get; set; }
        public uint RowPitch { get; set; }
    }

    internal sealed class ID3D11Device : IDisposable
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal sealed class ID3D11DeviceContext : IDisposable
    {
        public void CopyResource(ID3D11Texture2D destination, ID3D11Texture2D source) => throw new NotSupportedException();
        public MappedSubresource Map(ID3D11Texture2D resource, uint subresource, MapMode mode) => throw new NotSupportedException();
        public void Unmap(ID3D11Texture2D resource, uint subresource) => throw new NotSupportedException();
        public void Dispose() { }
    }

    internal sealed class ID3D11Texture2D : IDisposable
    {
        public Texture2DDescription Description => throw new NotSupportedException();
        public void Dispose() { }
    }
}

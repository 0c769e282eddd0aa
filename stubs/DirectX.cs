// Stand-in for Managed DirectX, which no registry serves here: only the members the plug-in layer calls.
using System;

namespace Microsoft.DirectX
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>A managed device around a native Direct3D 9 device pointer.</summary>
    public class Device
    {
        private readonly IntPtr m_pUnmanagedDevice;

        public Device(IntPtr unmanagedDevice)
        {
            m_pUnmanagedDevice = unmanagedDevice;
        }
    }
}

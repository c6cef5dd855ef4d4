// Stand-in support for the native device connector: makes the stand-in's objects COM objects to the
// runtime, as the connector's are, so that Marshal.ReleaseComObject and FinalReleaseComObject accept
// them. Each concrete class registers CreateUnknown in its static constructor; the runtime then
// aggregates a minimal native IUnknown and the managed interface methods run as usual.
namespace DeviceConnectorLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The empty COM class that the stand-in's objects derive from.
    /// </summary>
    [ComImport]
    [Guid("5B0C7C1E-2F5A-4C6B-8E0D-9A1F3B7D2C41")]
    public class ConnectorComClass
    {
    }

    /// <summary>
    /// Base of every object that the device connector stand-in hands out.
    /// </summary>
    public abstract class ConnectorComObject : ConnectorComClass
    {
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        private static readonly QueryInterfaceMethod QueryInterface = OnQueryInterface;

        private static readonly CountMethod AddRef = self => 1;

        private static readonly CountMethod Release = self => 1;

        private static readonly IntPtr VTable = CreateVTable();

        private delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr result);

        private delegate uint CountMethod(IntPtr self);

        /// <summary>
        /// Registers the native IUnknown for the class whose static constructor calls this.
        /// </summary>
        protected static void RegisterComClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(CreateUnknown);
        }

        private static IntPtr CreateVTable()
        {
            IntPtr table = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(table, 0, Marshal.GetFunctionPointerForDelegate(QueryInterface));
            Marshal.WriteIntPtr(table, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(AddRef));
            Marshal.WriteIntPtr(table, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(Release));
            return table;
        }

        private static IntPtr CreateUnknown(IntPtr aggregator)
        {
            IntPtr unknown = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(unknown, VTable);
            return unknown;
        }

        private static int OnQueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            result = iid == IID_IUnknown ? self : IntPtr.Zero;
            return result == IntPtr.Zero ? E_NOINTERFACE : 0;
        }
    }
}

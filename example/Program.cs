using System;
using System.Reflection;
using System.Runtime.Remoting;
using ANetHelper;
using ANetHelper.Stubs;

namespace Example {
    // Plays the host's (ATEasy's) part: creates ANetHelper.ANetHelper and calls it through INetHelper
    class Program {

        /// <summary>
        /// These are ATEasy type codes. The tests show 6 converting an argument to ushort and 9 to
        /// uint.
        /// </summary>
        const ushort WORD = 6, DWORD = 9;
        /// <summary>
        /// INetHelper takes binding flags as int, so they are combined and cast once here.
        /// </summary>
        const int bfInstance = (int)(BindingFlags.Public | BindingFlags.Instance);
        const int bfStatic = (int)(BindingFlags.Public | BindingFlags.Static);

        static void Main() {
            INetHelper netHelper = new ANetHelper.ANetHelper();
            string sFile = typeof(Program).Assembly.Location;

            // load the assembly and find the class
            Assembly asm = (Assembly)netHelper.LoadAssembly(sFile);
            Type ot = asm.GetType("Example.Gauge");
            Console.WriteLine("LoadAssembly: " + asm.GetName().Name);

            // create a gauge, its limit given as a DWORD
            object[] args = { 100 };
            // Each argument has a { type code, Type } pair. Here 100 arrives as int and becomes
            // uint for uLimit. args is passed by ref because the converted values are written back
            // into it.
            ObjectHandle ohGauge = (ObjectHandle)netHelper.CreateInstance(sFile, "Example.Gauge", new object[] { DWORD, null }, ref args);
            Console.WriteLine("CreateInstance: " + ohGauge.Unwrap());

            // invoke a method through the handle, a property and a static field
            args = new object[] { 50 };
            // InvokeMember1 takes the ObjectHandle. 50 is below the limit of 100, so this prints
            // False.
            Console.WriteLine("InvokeMember1 Read(50): " + netHelper.InvokeMember1(ohGauge, ot, "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null }, ref args));
            args = new object[0];
            // InvokeMember2 takes the object itself rather than its handle.
            Console.WriteLine("InvokeMember2 Limit: " + netHelper.InvokeMember2(ohGauge.Unwrap(), ot, "Limit", (int)BindingFlags.GetProperty | bfInstance, new object[0], ref args));
            // InvokeMember3 has no target, so it reaches static members.
            Console.WriteLine("InvokeMember3 DefaultLimit: " + netHelper.InvokeMember3(ot, "DefaultLimit", (int)BindingFlags.GetField | bfStatic, new object[0], ref args));

            // descriptions from the XML documentation file and from a [Description] attribute
            string[] asRead = netHelper.GetDescription(ot, "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null });
            Console.WriteLine("GetDescription Read: " + string.Join(" | ", asRead));
            // A property passes null for the argument pairs. Element 0 holds its description.
            Console.WriteLine("GetDescription Limit: " + netHelper.GetDescription(ot, "Limit", (int)BindingFlags.GetProperty | bfInstance, null)[0]);

            // toolbox bitmap and an object handle
            Console.WriteLine("GetImage: " + netHelper.GetImage(ot));
            Console.WriteLine("CreateObjectHandle: " + ((ObjectHandle)netHelper.CreateObjectHandle("text")).Unwrap());

            // route Tripped to the host's event handler, raise it, remove it and raise it again
            ComEventHandler comHandler = ComEventHandler.Create("Gauge.OnTripped");
            // The handler is called as "<Class>.On<Event>", so it needs a method named
            // Gauge.OnTripped. Keep the returned handle, because RemoveEvent needs it.
            ObjectHandle ohNetHandler = (ObjectHandle)netHelper.AddEvent(ohGauge, "OnTripped", null, comHandler);
            args = new object[] { 150 };
            // 150 is over 100, so one call is recorded.
            Console.WriteLine("AddEvent, then Read(150): " + netHelper.InvokeMember1(ohGauge, ot, "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null }, ref args));
            foreach (object[] aCall in comHandler.m_alCalls) {
                Console.WriteLine("  event handler called: " + aCall[0] + "(" + string.Join(", ", Array.ConvertAll((object[])aCall[1], arg => arg.GetType().Name)) + ")");
            }
            Console.WriteLine("RemoveEvent: " + netHelper.RemoveEvent(ohGauge, "OnTripped", ohNetHandler));
            args = new object[] { 150 };
            netHelper.InvokeMember1(ohGauge, ot, "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null }, ref args);
            // The count stays at 1, since the handler was removed.
            Console.WriteLine("  event handler calls after Read(150): " + comHandler.m_alCalls.Count);
        }
    }
}

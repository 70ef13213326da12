/*
 * Tests drive ANetHelper through INetHelper the way the host calls it, then pin down the rules
 * those calls depend on. Type information is passed as a flat array with one pair per argument: a
 * type code, then a Type or null. The tests check how each code converts the ref args in place.
 * Objects enter and leave the helper wrapped in ObjectHandle. Events go to a ComEventHandler built
 * with Reflection.Emit, whose recorded calls the tests inspect.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Remoting;
using ANetHelper.Stubs;
using Example;
using Xunit;

namespace ANetHelper.Tests {
    // INetHelper as the host calls it, then the rules that its calls rest on
    public class ANetHelperTests {

        /// <summary>
        /// Each code sits in the even slot of a type-info array with a Type or null after it, so
        /// one argument is described as { WORD, null }.
        /// </summary>
        const ushort CHAR = 2, WORD = 6, WCHAR = 7, DWORD = 9, DOUBLE = 11, STRING = 15, PROCEDURE = 19, OBJECT = 20;
        const int bfInstance = (int)(BindingFlags.Public | BindingFlags.Instance);
        const int bfStatic = (int)(BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// Typed as the interface so that every call goes through INetHelper, not through members
        /// of the class.
        /// </summary>
        readonly INetHelper netHelper = new ANetHelper();
        /// <summary>
        /// The Example assembly holds Gauge, so this path lets CreateInstance find "Example.Gauge".
        /// </summary>
        readonly string sFile = typeof(Gauge).Assembly.Location;

        /// <summary>
        /// The limit is passed as an int with DWORD, so CreateInstance must convert it to uint to
        /// match Gauge(uint).
        /// </summary>
        ObjectHandle NewGauge(int iLimit) {
            object[] args = { iLimit };
            return (ObjectHandle)netHelper.CreateInstance(sFile, "Example.Gauge", new object[] { DWORD, null }, ref args);
        }

        /// <summary>
        /// WORD turns the int into the ushort that Read takes. The result is Read's boxed bool:
        /// true when iReading exceeds Limit, as 150 does against 100.
        /// </summary>
        object Read(ObjectHandle ohGauge, int iReading) {
            object[] args = { iReading };
            return netHelper.InvokeMember1(ohGauge, typeof(Gauge), "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null }, ref args);
        }

        [Fact]
        public void LoadAssemblyReturnsTheAssembly() {
            Assert.Same(typeof(Gauge).Assembly, netHelper.LoadAssembly(sFile));
        }

        [Fact]
        public void CreateInstanceConvertsTheConstructorArgument() {
            Assert.Equal(42u, ((Gauge)NewGauge(42).Unwrap()).Limit);
        }

        [Fact]
        public void InvokeMemberByHandleObjectAndType() {
            ObjectHandle ohGauge = NewGauge(100);
            object[] args = new object[0];
            Assert.Equal(true, Read(ohGauge, 150));
            // InvokeMember2 takes the bare object rather than the handle.
            Assert.Equal(100u, netHelper.InvokeMember2(ohGauge.Unwrap(), typeof(Gauge), "Limit", (int)BindingFlags.GetProperty | bfInstance, new object[0], ref args));
            // InvokeMember3 takes only a type, for static members; DefaultLimit starts at 100.
            Assert.Equal(100u, netHelper.InvokeMember3(typeof(Gauge), "DefaultLimit", (int)BindingFlags.GetField | bfStatic, new object[0], ref args));
        }

        [Theory]
        [InlineData(WORD, null, 65, (ushort)65)]
        [InlineData(DWORD, null, 65, 65u)]
        [InlineData(CHAR, null, 65, (sbyte)65)]
        [InlineData(WCHAR, null, 65, 'A')]
        [InlineData(OBJECT, typeof(DayOfWeek), 3, DayOfWeek.Wednesday)]
        [InlineData(WORD, null, new object[] { 1, 2 }, new ushort[] { 1, 2 })]
        public void ArgumentsConvertFromATEasyTypeCodes(ushort usType, Type ot, object arg, object objExpected) {
            object[] args = { arg };
            // Convert.GetTypeCode only serves as a target that accepts any object. What the test
            // checks is args[0], which the helper rewrites to the converted value: 65 becomes
            // sbyte under CHAR and 'A' under WCHAR, OBJECT with an enum type turns 3 into
            // Wednesday, and an array is converted element by element.
            netHelper.InvokeMember3(typeof(Convert), "GetTypeCode", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { usType, ot }, ref args);
            Assert.Equal(objExpected, args[0]);
        }

        [Fact]
        public void ObjectHandlesAreUnwrappedAndStructsAndClassOutArgumentsWrapped() {
            object[] args = { new ObjectHandle(new Version(1, 2)) };
            // The handle is unwrapped before the call, so Concat receives the Version and yields
            // "1.2".
            Assert.Equal("1.2", netHelper.InvokeMember3(typeof(string), "Concat", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { OBJECT, null }, ref args));

            // a struct result and a class-typed out argument come back as ObjectHandles
            args = new object[] { 2.0 };
            // TimeSpan is a struct, so the result comes back wrapped in an ObjectHandle rather
            // than boxed.
            ObjectHandle ohResult = (ObjectHandle)netHelper.InvokeMember3(typeof(TimeSpan), "FromSeconds", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { DOUBLE, null }, ref args);
            Assert.Equal(TimeSpan.FromSeconds(2), ohResult.Unwrap());
            // The null fills the out slot. After the call args[1] holds the parsed Version,
            // wrapped because Version is a class.
            args = new object[] { "1.2", null };
            netHelper.InvokeMember3(typeof(Version), "TryParse", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { STRING, null, OBJECT, null }, ref args);
            Assert.Equal(new Version(1, 2), ((ObjectHandle)args[1]).Unwrap());
        }

        [Fact]
        public void ProcedureCallbacksBecomeDelegates() {
            object[] args = { 0 };
            // A procedure value of 0 is rejected with this exact message instead of becoming a
            // delegate.
            Exception ex = Assert.Throws<Exception>(() => netHelper.InvokeMember3(typeof(Delegate), "Combine", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { PROCEDURE, typeof(EventHandler) }, ref args));
            Assert.Equal("ATEasy procedure callback contains NoProcedure.", ex.Message);

            // a procedure pointer reaches the member as the delegate type, which is not invoked
            args = new object[] { 0x1234, null };
            // 0x1234 becomes an EventHandler. Combine with null returns that delegate, so the
            // result has its type.
            Assert.IsType<EventHandler>(netHelper.InvokeMember3(typeof(Delegate), "Combine", (int)BindingFlags.InvokeMethod | bfStatic, new object[] { PROCEDURE, typeof(EventHandler), OBJECT, null }, ref args));
        }

        [Fact]
        public void GetDescriptionReadsTheXmlFileAndDescriptionAttributes() {
            string[] asRead = netHelper.GetDescription(typeof(Gauge), "Read", (int)BindingFlags.InvokeMethod | bfInstance, new object[] { WORD, null });
            // Summary, returns and remarks are joined into the first string under "Return :" and
            // "Remarks :" labels. Each parameter then adds its name and its description.
            Assert.Equal(new[] { "Takes a reading.Return :\nTrue when the reading passes the limit.\nRemarks :\nRaises Tripped when it does.\n", "wReading", "The reading, in volts." }, asRead);
            Assert.Equal(new[] { "The reading at which the gauge trips." }, netHelper.GetDescription(typeof(Gauge), "Limit", (int)BindingFlags.GetProperty | bfInstance, null));
            // A null member name with binding 0 asks for the class's own summary.
            Assert.Equal("A gauge that trips when a reading passes its limit.", netHelper.GetDescription(typeof(Gauge), null, 0, null)[0]);
        }

        [Fact]
        public void EventsReachTheComHandlerUntilRemovedOrReleased() {
            ObjectHandle ohGauge = NewGauge(100);
            ComEventHandler comHandler = ComEventHandler.Create("Gauge.OnTripped");
            // With a null handler, AddEvent creates the .NET-side handler and returns it in an
            // ObjectHandle. The host handler is then called as "Gauge.OnTripped", with the sender
            // as a handle in its first argument.
            ObjectHandle ohNetHandler = (ObjectHandle)netHelper.AddEvent(ohGauge, "OnTripped", null, comHandler);
            Read(ohGauge, 150);
            object[] aCall = (object[])Assert.Single(comHandler.m_alCalls);
            Assert.Equal("Gauge.OnTripped", aCall[0]);
            Assert.Same(ohGauge.Unwrap(), ((ObjectHandle)((object[])aCall[1])[0]).Unwrap());

            // removed, the event no longer reaches the handler
            Assert.True(netHelper.RemoveEvent(ohGauge, "OnTripped", ohNetHandler));
            Read(ohGauge, 150);
            Assert.Single(comHandler.m_alCalls);

            // released by an empty event name, the handler is no longer called
            Assert.Same(ohNetHandler, netHelper.AddEvent(ohGauge.Unwrap(), "OnTripped", ohNetHandler, comHandler));
            // AddEvent returns the passed-in handle unchanged, and RemoveEvent with "" releases it
            // from every event.
            Assert.True(netHelper.RemoveEvent(ohGauge.Unwrap(), "", ohNetHandler));
            Read(ohGauge, 150);
            Assert.Single(comHandler.m_alCalls);
            // An empty event name makes AddEvent return null.
            Assert.Null(netHelper.AddEvent(ohGauge, "", null, comHandler));
        }

        [Fact]
        public void EventsOfDerivedAndUnrelatedClassesGetTheirOwnHandlerClasses() {
            ObjectHandle ohGauge = NewGauge(100);
            // Every name the handler may be called by has to exist as a method before AddEvent.
            ComEventHandler comHandler = ComEventHandler.Create("Gauge.OnTripped", "Component.OnDisposed", "ObservableCollection`1.OnCollectionChanged");
            ObjectHandle ohNetHandler = (ObjectHandle)netHelper.AddEvent(ohGauge, "OnTripped", null, comHandler);
            // Passing ohNetHandler adds a second event to the same .NET handler; "Component."
            // names the base class that declares Disposed.
            netHelper.AddEvent(ohGauge, "Component.OnDisposed", ohNetHandler, comHandler);
            ObservableCollection<int> list = new ObservableCollection<int>();
            // The collection's class part is its generic type name, backtick and arity included.
            netHelper.AddEvent(list, "OnCollectionChanged", null, comHandler);
            Read(ohGauge, 150);
            ((Gauge)ohGauge.Unwrap()).Dispose();
            list.Add(1);
            // Calls arrive in the order the events are raised: Read trips, Dispose raises
            // Disposed, Add raises CollectionChanged.
            Assert.Equal(new object[] { "Gauge.OnTripped", "Component.OnDisposed", "ObservableCollection`1.OnCollectionChanged" }, Array.ConvertAll(comHandler.m_alCalls.ToArray(), aCall => ((object[])aCall)[0]));
        }

        [Theory]
        [InlineData("OnTripped", "Tripped")]
        [InlineData("Ontripped", "Tripped")]
        [InlineData("Gauge.OnTripped", "Tripped")]
        [InlineData("Component.OnDisposed", "Disposed")]
        [InlineData("Tripped", null)]
        [InlineData("Other.OnTripped", null)]
        public void GetEventInfoTakesOnEventAndClassOnEventNames(string sEvent, string sExpected) {
            // The name needs the "On" prefix, and the event part matches regardless of case. It
            // may be qualified by the class or a base class. A bare event name, or an unrelated
            // class, gives null.
            EventInfo ei = ANetEventHandler.GetEventInfo(typeof(Gauge), sEvent);
            Assert.Equal(sExpected, ei != null ? ei.Name : null);
        }

        [Fact]
        public void GetImageReturnsTheToolboxBitmapOrZero() {
            Assert.NotEqual(0, netHelper.GetImage(typeof(Gauge)));
            // A class for which GetImage finds no bitmap yields 0.
            Assert.Equal(0, netHelper.GetImage(typeof(ANetHelperTests)));
        }

        [Fact]
        public void CreateObjectHandleWrapsTheObject() {
            Assert.Equal("text", ((ObjectHandle)netHelper.CreateObjectHandle("text")).Unwrap());
        }
    }
}

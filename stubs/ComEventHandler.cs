// Stand-in for the host's (ATEasy's) COM event handler, the IDispatch object that it hands to AddEvent.
// ANetEventHandler.NotifyComHandler calls it by name as "<Class>.On<Event>"; Mono has no IDispatch and
// C# can't declare such a name, so this builds, with System.Reflection.Emit, a class whose public
// methods have the names it is given, and records each call (name and arguments) in m_alCalls.
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace ANetHelper.Stubs {
    public class ComEventHandler {

        // calls received, each as { method name, arguments }
        public ArrayList m_alCalls = new ArrayList();

        public void Record(string sMethod, object[] args) {
            m_alCalls.Add(new object[] { sMethod, args });
        }

        public static ComEventHandler Create(params string[] asMethod) {

            // define a class derived from this one
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ComEventHandlerAssembly"), AssemblyBuilderAccess.Run);
            TypeBuilder tb = ab.DefineDynamicModule("ComEventHandlerModule").DefineType("ComEventHandler", TypeAttributes.Public, typeof(ComEventHandler));
            MethodInfo miRecord = typeof(ComEventHandler).GetMethod("Record");
            ConstructorInfo ciParamArray = typeof(ParamArrayAttribute).GetConstructor(Type.EmptyTypes);

            // add a method of each name that records its name and arguments
            foreach (string sMethod in asMethod) {
                MethodBuilder mb = tb.DefineMethod(sMethod, MethodAttributes.Public, typeof(void), new Type[] { typeof(object[]) });
                mb.DefineParameter(1, ParameterAttributes.None, "args").SetCustomAttribute(new CustomAttributeBuilder(ciParamArray, new object[0]));
                ILGenerator il = mb.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, sMethod);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Call, miRecord);
                il.Emit(OpCodes.Ret);
            }
            return (ComEventHandler)Activator.CreateInstance(tb.CreateType());
        }
    }
}

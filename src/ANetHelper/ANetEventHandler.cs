/*
 * Routes .NET events to a late-bound COM handler object. CreateEventHandlerClass emits subclasses
 * into one shared dynamic module, one per level of the target's inheritance chain. Each subclass
 * has a public method per public instance event that packs the event arguments into an object
 * array and calls NotifyComHandler. AddEvent resolves the event name with GetEventInfo, creates or
 * reuses a handler instance that holds the COM object, and binds a delegate to the matching
 * generated method. RemoveEvent unbinds that delegate or, without an event name, detaches the COM
 * object; NotifyComHandler then converts the arguments and invokes "TypeName.OnEvent" on the COM
 * object.
 */
using System;
using System.Reflection.Emit;
using System.Reflection;
using System.Runtime.Remoting;

namespace ANetHelper {
    /// <summary>
    /// Root of every generated handler class. CreateEventHandlerClass returns it for System.Object,
    /// so each emitted constructor chain ends in the (object) constructor here.
    /// </summary>
    public class ANetEventHandler
    {
        /// <summary>
        /// The COM object that NotifyComHandler calls. While it is null, events still reach the
        /// generated methods but are dropped.
        /// </summary>
        public object m_objComHandler;

        public ANetEventHandler() { 
            m_objComHandler = null; 
        }
        public ANetEventHandler(object objComHandler) {
            m_objComHandler = objComHandler;
        }

        ~ANetEventHandler() { 
            m_objComHandler = null;
        }

        /// <summary>
        /// Created on first use and shared by all generated classes, so a class defined once can be
        /// found again by name in CreateEventHandlerClass.
        /// </summary>
        private static ModuleBuilder s_modbuilder = null;
        private static ModuleBuilder GetModuleBuilder() {
            if (s_modbuilder == null) {
                AssemblyName AssemName = new AssemblyName();
                if (AssemName != null) {
                    AssemName.Name = "ANetEventHandlerAssembly";
                    // Run access keeps the emitted assembly in memory only; it is never saved to
                    // disk.
                    AssemblyBuilder AssemBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(AssemName, AssemblyBuilderAccess.Run);
                    if (AssemBuilder != null) {
                        s_modbuilder = AssemBuilder.DefineDynamicModule("ANetEventHandlerModule", true);
                    }
                }
            }
            return s_modbuilder;
        }

        /// <summary>
        /// Emits one public method on typebuilder for each public instance event of typeTarget,
        /// inherited events included. Each method has the event delegate's Invoke parameters and
        /// forwards to NotifyComHandler.
        /// </summary>
        private static bool AddEventHandlers(TypeBuilder typebuilder, Type typeTarget) {

            Type[] atypeTarget;
            EventInfo[] aeiTarget = typeTarget.GetEvents(BindingFlags.Instance | BindingFlags.Public);
            Type typeEventHandler;
            MethodInfo methInvoke;
            ParameterInfo[] aparaInvoke;
            MethodBuilder builderEventHandler;
            ILGenerator iLGenerator;
            // Looked up by name with default public binding, so NotifyComHandler must stay public
            // and static for the emitted call to bind.
            MethodInfo NotifyComHandlerMethodInfo = typeof(ANetEventHandler).GetMethod("NotifyComHandler");
            int i, iCount;

            foreach (EventInfo ei in aeiTarget) {

                typeEventHandler = ei.EventHandlerType;

                methInvoke = typeEventHandler.GetMethod("Invoke");
                aparaInvoke = methInvoke.GetParameters();
                iCount = aparaInvoke.Length;
                atypeTarget = new Type[iCount];

                for (i = 0; i < iCount; i++) {
                    atypeTarget[i] = aparaInvoke[i].ParameterType;
                }

                // AddEvent and RemoveEvent rebuild this exact name, TypeName_OnEvent, when they
                // create delegates, so the two formats must stay in step.
                builderEventHandler = typebuilder.DefineMethod(typeTarget.Name + "_On" + ei.Name, MethodAttributes.Public, typeof(void), atypeTarget);
                iLGenerator = builderEventHandler.GetILGenerator();
                // Local 0 holds the object array passed to NotifyComHandler.
                iLGenerator.DeclareLocal(typeof(object[]));

                // For an EventHandler(object sender, EventArgs e) event, iCount is 2 and a
                // two-slot object array is allocated.
                iLGenerator.Emit(OpCodes.Ldc_I4_S, iCount);
                iLGenerator.Emit(OpCodes.Newarr, typeof(object));
                iLGenerator.Emit(OpCodes.Stloc_0);

                for (i = 0; i < iCount; i++) {
                    iLGenerator.Emit(OpCodes.Ldloc_0);
                    iLGenerator.Emit(OpCodes.Ldc_I4_S, i);
                    // Argument 0 is the handler instance itself, so event parameter i is IL
                    // argument i + 1.
                    iLGenerator.Emit(OpCodes.Ldarg, i + 1);
                    // stelem.ref stores only references, so value-type arguments are boxed first.
                    if (atypeTarget[i].IsValueType) {
                        iLGenerator.Emit(OpCodes.Box, atypeTarget[i]);
                    }
                    iLGenerator.Emit(OpCodes.Stelem_Ref);
                }

                // Pushes the event name, the array and then this, matching the order of
                // NotifyComHandler's parameters.
                iLGenerator.Emit(OpCodes.Ldstr, typeTarget.Name + ".On" + ei.Name);
                iLGenerator.Emit(OpCodes.Ldloc_0);
                iLGenerator.Emit(OpCodes.Ldarg_0);
                iLGenerator.Emit(OpCodes.Call, NotifyComHandlerMethodInfo);
                iLGenerator.Emit(OpCodes.Ret);
            }
            return true;
        }


        /// <summary>
        /// Builds the handler class for typeTarget by first building the one for its base type and
        /// deriving from it. Each level adds methods named with its own type name, so a handler can
        /// serve events whose declaring type is any class in the chain. Returns null if the module
        /// or any level fails.
        /// </summary>
        private static Type CreateEventHandlerClass(Type typeTarget) {

            ModuleBuilder mb = GetModuleBuilder();
            TypeBuilder newTypeBuilder = null;
            ConstructorBuilder newConstructorBuilder = null;
            Type classType = null;
            Type parentType = null;
            ILGenerator ilConstructor;
            ConstructorInfo parconst;

            // target type is null or module is null
            if (mb == null || typeTarget == null) {
                return null;
            }

            // event handler class was defined already
            if ((classType = mb.GetType(typeTarget.TypeHandle.Value.ToString(), false, true)) != null) {
                return classType;
            }

            // target type is object
            if (typeTarget == typeof(object)) {
                return typeof(ANetEventHandler);
            }

            // create event handler for base class
            if (typeTarget.BaseType != null) {
                // Recursion stops at System.Object, which maps to ANetEventHandler.
                parentType = CreateEventHandlerClass(typeTarget.BaseType);
            }
            if (parentType == null) {
                return null;
            }

            // create event handler class
            newTypeBuilder = mb.DefineType(typeTarget.TypeHandle.Value.ToString(), TypeAttributes.Public, parentType);
            newConstructorBuilder = newTypeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[] { typeof(object) });
            ilConstructor = newConstructorBuilder.GetILGenerator();
            // Both ANetEventHandler and every generated class define an (object) constructor, so
            // this lookup succeeds at every level.
            parconst = parentType.GetConstructor(new Type[] { typeof(object) });
            ilConstructor.Emit(OpCodes.Ldarg_0);
            ilConstructor.Emit(OpCodes.Ldarg_1);
            ilConstructor.Emit(OpCodes.Call, parconst);
            ilConstructor.Emit(OpCodes.Ret);

            // add handlers to target type
            AddEventHandlers(newTypeBuilder, typeTarget);
   
            // CreateType finalizes the class; from then on the lookup by handle name returns it
            // instead of defining it again.
            return newTypeBuilder.CreateType();
        }

        /// <summary>
        /// Accepts "OnName" or "ClassName.OnName". With a class prefix, the search walks up the
        /// base types until the simple type name matches (case-insensitive), then strips the
        /// prefix. For example, "Control.OnClick" checked against a Button type retries on its base
        /// types. The "On" prefix itself must match case exactly; the event name is tried
        /// case-sensitively first and then ignoring case.
        /// </summary>
        public static EventInfo GetEventInfo(Type typeClass, string sEvent) {

            EventInfo ei = null;

            // sEvent is not a valid event name
            if (typeClass == null || sEvent.Length <= 2) {
                return null;
            }

            // target class is derived, sEvent is combination of class name and event name
            int idot = sEvent.IndexOf('.');
            if (idot >= 0) {
                string sClass = sEvent.Substring(0, idot);
                if (String.Compare(sClass, typeClass.Name, true) != 0) {
                    return GetEventInfo(typeClass.BaseType, sEvent);
                }
                sEvent = sEvent.Substring(idot + 1);
                return GetEventInfo(typeClass, sEvent);
            }

            // event name starts with "On"
            if (sEvent.Substring(0, 2) == "On") {
                ei = typeClass.GetEvent(sEvent.Substring(2), BindingFlags.Public | BindingFlags.Instance);
                if (ei != null) {
                    return ei;
                } else {
                    return typeClass.GetEvent(sEvent.Substring(2), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                }
            }

            return null;
        }


        /// <summary>
        /// Returns a handle to the handler instance, or null on any failure. Passing that handle
        /// back in ohNetHandler binds further events to the same handler and COM object. In that
        /// case objComHandler is only checked for null.
        /// </summary>
        public static object AddEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler, object objComHandler) {
            
            // unwrap target, event handler type and com handler object
            object objTarget = (ohTarget != null) ? ohTarget.Unwrap() : null;
            object objNetHandler = (ohNetHandler != null) ? ohNetHandler.Unwrap() : null;
            Type typeTarget = (objTarget != null) ? objTarget.GetType() : null;
            if (objTarget == null || typeTarget == null || objComHandler == null || sEvent.Length <= 0) {
                return null;
            }

            // convert event name to EventInfo
            EventInfo ei = GetEventInfo(typeTarget, sEvent);
            if (ei == null) {
                return null;
            }
    
            // create a new event handler if specified handler is not created
            if (objNetHandler == null) {
                Type typeClass = CreateEventHandlerClass(typeTarget);
                if (typeClass == null) {
                    return null;
                }
                objNetHandler = Activator.CreateInstance(typeClass, new object[] { objComHandler });
                if (objNetHandler == null) {
                    return null;
                }
                ohNetHandler = new ObjectHandle(objNetHandler);
            }

            // add the handler to the event list
            ei.AddEventHandler(objTarget, Delegate.CreateDelegate(ei.EventHandlerType, objNetHandler, ei.DeclaringType.Name + "_On" + ei.Name));

            return ohNetHandler;
        }

        /// <summary>
        /// Returns false when the target or handler is missing, or when the event name cannot be
        /// resolved.
        /// </summary>
        public static bool RemoveEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler) {
            
            // unwrap target, event handler type and com handler object
            object objTarget = (ohTarget != null) ? ohTarget.Unwrap() : null;
            object objNetHandler = (ohNetHandler != null) ? ohNetHandler.Unwrap() : null;
            Type typeTarget = (objTarget != null) ? objTarget.GetType() : null;
            if (objTarget == null || typeTarget == null || objNetHandler == null) {
                return false;
            }

            // check if sEvent specified
            if (sEvent.Length >= 2) {

                // convert event name to EventInfo
                EventInfo ei = GetEventInfo(typeTarget, sEvent);
                if (ei == null) {
                    return false;
                }

                // remove the handler from the event list
                ei.RemoveEventHandler(objTarget, Delegate.CreateDelegate(ei.EventHandlerType, objNetHandler, ei.DeclaringType.Name + "_On" + ei.Name));
            } else {
                ((ANetEventHandler)objNetHandler).m_objComHandler = null;

                GC.Collect();
            }

            return true;
        }

        /// <summary>
        /// Entry point for the emitted IL. Arguments are converted in place so non-primitive values
        /// reach the COM side as ObjectHandle wrappers. The COM member named by sEvent is then
        /// invoked late-bound.
        /// </summary>
        public static void NotifyComHandler(string sEvent, object[] args, ANetEventHandler objNetHandler) {

            // unwrap COM event handler object
            object obj = (objNetHandler != null) ? objNetHandler.m_objComHandler : null;
            if (obj != null) {

                // convert argument from .NET to COM
                for (int i = 0; i < args.GetLength(0); i++) {
                    ANetHelper.ConvertArgumentOut(ref args[i], false);
                }

                // invoke the method with arguments
                obj.GetType().InvokeMember(sEvent, BindingFlags.InvokeMethod, null, obj, args);
            }
        }
    }
}

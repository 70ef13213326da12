/*
 * Exposes reflection services to a COM client: creating objects from assembly files, invoking
 * members, hooking events through ANetEventHandler, and producing help text for members. Incoming
 * arguments come with a parallel avrParamType array holding, for each argument, a numeric type
 * code followed by a type object. ConvertArgument uses GetTypeFromParamType to coerce each
 * argument before a call, and ConvertArgumentOut afterwards wraps non-primitive values in
 * ObjectHandle so they cross back as opaque handles. GetDescription draws help text from
 * DescriptionAttribute or, failing that, from the assembly's XML documentation file, which
 * LoadAssemblyComments loads once per assembly and caches under a lock.
 */
using System;
using System.Text;
using System.Reflection;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Policy;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections;
using System.Xml;

namespace ANetHelper {
    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so COM clients reach these members
    /// through INetHelper.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class ANetHelper : INetHelper {

        /// <summary>
        /// Type codes sent by the caller in avrParamType. The same values index the aot table.
        /// </summary>
        readonly static ushort SYM_STYPE_CHAR = 2;
        readonly static ushort SYM_STYPE_WORD = 6;
        readonly static ushort SYM_STYPE_WCHAR = 7;
        readonly static ushort SYM_STYPE_DWORD = 9;
        readonly static ushort SYM_STYPE_PROCEDURE = 19;
        readonly static ushort SYM_STYPE_OBJECT = 20;
        /// <summary>
        /// Maps a type code, used as the index, to a managed type for description lookups. A null
        /// entry means the code has no managed equivalent, and GetTypeFromParamType returns null
        /// for it.
        /// </summary>
        readonly static Type[] aot = {
            null,
            null,			// STYPE_BOOL
            typeof(sbyte),  // STYPE_CHAR
            typeof(byte),	// STYPE_UCHAR
            typeof(short),	// STYPE_SHORT
            typeof(bool),	// STYPE_BOOLEAN
            typeof(ushort),	// STYPE_WORD
            typeof(char),	// STYPE_WCHAR
            typeof(int),	// STYPE_INT
            typeof(uint),	// STYPE_DWORD
            typeof(float),	// STYPE_FLOAT
            typeof(double),	// STYPE_DOUBLE
            null,			// STYPE_TEXT
            null,			// STYPE_BYTEARRAY
            null,			// STYPE_ARRAY
            typeof(string),	// STYPE_STRING
            null,			// STYPE_BIT
            null,			// STYPE_ENUM
            null,			// STYPE_LIST
            null,			// STYPE_UNDEFINED
            typeof(object),	// STYPE_OBJECT 20
            null,			// STYPE_VARREF
            null,			// STYPE_RETCODE
            typeof(long),	// STYPE_LONG
            typeof(ulong),	// STYPE_ULONG 24
        };
        /// <summary>
        /// Cache of loaded XML documentation keyed by assembly full name. All access goes through
        /// LoadAssemblyComments under the table's SyncRoot.
        /// </summary>
        static Hashtable _assemblyDocs = new Hashtable();


        public ANetHelper() {
        }

        /// <summary>
        /// Loads the embedded resource "&lt;TypeName&gt;.bmp" for the type and returns a newly
        /// created GDI bitmap handle as an int, or 0 when there is no bitmap resource.
        /// </summary>
        public int GetImage(Type type) {
            object oResource = null;
            if (type != null) {
                oResource = ToolboxBitmapAttribute.GetImageFromResource(type, type.Name + ".bmp", false);
                if (oResource != null && oResource.GetType() == typeof(Bitmap)) {
                    return ((Bitmap)oResource).GetHbitmap().ToInt32();
                }
            }
            return 0;
        }

        public object AddEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler, [MarshalAs(UnmanagedType.IDispatch)]object objComHandler) {
            return ANetEventHandler.AddEvent(ohTarget, sEvent, ohNetHandler, objComHandler);
        }

        /// <summary>
        /// Overload for callers holding the raw target object; it wraps the target in a handle so
        /// both overloads share one path.
        /// </summary>
        public object AddEvent(Object oTarget, string sEvent, ObjectHandle ohNetHandler, [MarshalAs(UnmanagedType.IDispatch)]object objComHandler) {
            ObjectHandle ohTarget = new ObjectHandle(oTarget);
            return ANetEventHandler.AddEvent(ohTarget, sEvent, ohNetHandler, objComHandler);
        }

        public bool RemoveEvent(ObjectHandle ohTarget, string sEvent, ObjectHandle ohNetHandler) {
            return ANetEventHandler.RemoveEvent(ohTarget, sEvent, ohNetHandler);
        }

        public bool RemoveEvent(Object oTarget, string sEvent, ObjectHandle ohNetHandler) {
            ObjectHandle ohTarget = new ObjectHandle(oTarget);
            return ANetEventHandler.RemoveEvent(ohTarget, sEvent, ohNetHandler);
        }

        /// <summary>
        /// avrParamType holds two entries per argument: the type code at 2i and the type object at
        /// 2i+1. Two arguments, for example, need four entries. Arguments are converted in place
        /// before construction and wrapped afterwards, so the caller's ref array sees the post-call
        /// values.
        /// </summary>
        public object CreateInstance(string sAssemblyFileName, string sClassName, object[] avrParamType, ref object[] args) {
            AppDomain ad = AppDomain.CurrentDomain;
            object objObj = null;
            for (int i = 0; i < args.GetLength(0); i++) {
                ConvertArgument(ref args[i], avrParamType[i * 2], avrParamType[i * 2 + 1]);
            }
            if (ad != null) {
                // AppDomain.CreateInstanceFrom returns an ObjectHandle, so the new object reaches
                // the caller wrapped rather than as a direct reference.
                objObj = ad.CreateInstanceFrom(sAssemblyFileName, sClassName, true, BindingFlags.CreateInstance, null, args, null, null, null);
            }
            for (int i = 0; i < args.GetLength(0); i++) {
                ConvertArgumentOut(ref args[i], false);
            }
            return objObj;
        }

        public object LoadAssembly(string sAssemblyFileName) {
            return Assembly.LoadFrom(sAssemblyFileName);
        }

        public object InvokeMember1(ObjectHandle oh, Type ot, string sMemberName, Int32 bf, object[] avrParamType, ref object[] args) {
            return (oh != null) ? InvokeMember2(oh.Unwrap(), ot, sMemberName, bf, avrParamType, ref args) : null;
        }

        /// <summary>
        /// bf carries BindingFlags as an int. ot is the type to bind against, and obj is null for
        /// static members (see InvokeMember3).
        /// </summary>
        public object InvokeMember2(object obj, Type ot, string sMemberName, Int32 bf, object[] avrParamType, ref object[] args) {
            object objResult = null;
            for (int i = 0; i < args.GetLength(0); i++) {
                ConvertArgument(ref args[i], avrParamType[i * 2], avrParamType[i * 2 + 1]);
            }
            if (ot != null) {
                objResult = ot.InvokeMember(sMemberName, (BindingFlags)bf, null, obj, args, null, null, null);
            }
            // Only structs are wrapped: a returned DateTime comes back as an ObjectHandle, while
            // an int, an enum value or a class instance is returned as is.
            if (objResult != null && objResult.GetType().IsValueType && !objResult.GetType().IsPrimitive && !objResult.GetType().IsEnum) {
                objResult = new ObjectHandle(objResult);
            }
            // After the call, args may hold by-ref outputs, so each one is wrapped again for the
            // caller.
            for (int i = 0; i < args.GetLength(0); i++) {
                ConvertArgumentOut(ref args[i], false);
            }
            return objResult;
        }

        public object InvokeMember3(Type ot, string sMemberName, Int32 bf, object[] avrParamType, ref object[] args) {
            return (ot != null) ? InvokeMember2(null, ot, sMemberName, bf, avrParamType, ref args) : null;
        }

        /// <summary>
        /// The lookup bits in bf (InvokeMethod, GetProperty, GetField, IgnoreReturn) choose the
        /// member kind, with IgnoreReturn standing for events. Those bits are cleared and the rest
        /// are passed to the lookup. For example, InvokeMethod|Public|Instance calls GetMethod with
        /// Public|Instance. Zero or several lookup bits fall to default and describe the type
        /// itself.
        /// </summary>
        public string[] GetDescription(Type ot, string sMemberName, Int32 bf, object[] avrParamType) {

            Type[] atype = null;
            MemberInfo mi = null;
            int iMask = (int)(BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.IgnoreReturn);

            // get argument type from paramter type
            if (avrParamType != null && avrParamType.GetLength(0) > 0) {
                atype = new Type[avrParamType.GetLength(0) / 2];
                for (int i = avrParamType.GetLength(0) / 2 - 1; i >= 0; i--) {
                    // Uses description mode so that codes without special handling still map
                    // through the aot table to build the overload signature.
                    atype[i] = GetTypeFromParamType(avrParamType[i * 2], avrParamType[i * 2 + 1], true);
                }
            } else {
                atype = new Type[0];
            }

            switch ((BindingFlags)(bf & iMask)) {
                case BindingFlags.GetProperty:
                    bf &= ~iMask;
                    mi = ot.GetProperty(sMemberName, (BindingFlags)bf);
                    break;
                case BindingFlags.InvokeMethod:
                    bf &= ~iMask;
                    // The name ".ctor" selects a constructor overload by the parameter types.
                    if (sMemberName == ".ctor") {
                        mi = ot.GetConstructor((BindingFlags)bf, null, atype, null);
                    } else {
                        mi = ot.GetMethod(sMemberName, (BindingFlags)bf, null, atype, null);

                        // if the specific overload is not found, use a default overload
                        if (mi == null) {
                            // Name-only fallback for when the parameter types do not match an
                            // overload. Type.GetMethod(name, flags) throws AmbiguousMatchException
                            // if several overloads remain.
                            mi = ot.GetMethod(sMemberName, (BindingFlags)bf);
                        }
                    }
                    break;
                case BindingFlags.GetField:
                    bf &= ~iMask;
                    mi = ot.GetField(sMemberName, (BindingFlags)bf);
                    break;
                case BindingFlags.IgnoreReturn:
                    bf &= ~iMask;
                    mi = ot.GetEvent(sMemberName, (BindingFlags)bf);
                    break;
                default:
                    mi = ot;
                    break;
            }

            return GetDescription(mi);
        }

        public object CreateObjectHandle(object obj) {
            return new ObjectHandle(obj);
        }

        /// <summary>
        /// vrParamSType must be a boxed ushort, because the unboxing cast requires that exact type.
        /// Bit 0x8000 marks an array of the type in the low bits: 0x8009 gives uint[], because 9 is
        /// SYM_STYPE_DWORD.
        /// </summary>
        private Type GetTypeFromParamType(object vrParamSType, object ot, bool bForDescription) {

            ushort usType = (ushort)vrParamSType;

            // array
            if ((usType & 0x8000) != 0) {
                usType &= 0x7fff;
                return Array.CreateInstance(GetTypeFromParamType(usType, ot, bForDescription), 0).GetType();
            }

            // basic type
            if (usType == SYM_STYPE_CHAR) return typeof(sbyte);
            if (usType == SYM_STYPE_WCHAR) return typeof(char);
            if (usType == SYM_STYPE_WORD) return typeof(ushort);
            if (usType == SYM_STYPE_DWORD) return typeof(uint);

            // object type or procedure type
            if (usType == SYM_STYPE_OBJECT) {
                // For the object code, ot is used as the parameter's Type when it is a non-null
                // reference-type object. Otherwise the parameter is plain object.
                if (ot != null && ot.GetType().IsClass) return (Type)ot;
                return typeof(object);
            }
            if (usType == SYM_STYPE_PROCEDURE) return typeof(Delegate);

            // in descriptor mode, STYPE_OBJECT can't be changed to managed handle class
            if (bForDescription) {
                return aot[usType];
            }

            // can not convert specified type
            return null;
        }

        /// <summary>
        /// Converts one incoming argument in place to the managed type its code names. Returns
        /// false when no TypeConverter can produce that type; arg is then left as it was.
        /// </summary>
        private bool ConvertArgument(ref object arg, object vrParamSType, object ot) {

            Type typeOfArgument = GetTypeFromParamType(vrParamSType, ot, false);
            // A null argument or a code without a managed type counts as success and is passed
            // through untouched.
            if (arg == null || typeOfArgument == null) {
                return true;
            }

            if (arg.GetType().IsArray) {

                object item;
                Array newarray = Array.CreateInstance(typeOfArgument, ((Array)arg).GetLength(0));
                // For object-typed arrays, only elements that are ObjectHandle are copied,
                // unwrapped. Other slots keep the new array's default null. Arrays of other types
                // convert each element recursively with the same code.
                bool bIsClassType = (ot != null && ot.GetType().IsClass);

                for (int i = ((Array)arg).GetLength(0) - 1; i >= 0; i--) {
                    if (bIsClassType) {
                        item = ((Array)arg).GetValue(i);
                        if (item != null && item.GetType() == typeof(ObjectHandle)) {
                            newarray.SetValue(((ObjectHandle)item).Unwrap(), i);
                        }
                    } else {
                        item = ((Array)arg).GetValue(i);
                        if (!ConvertArgument(ref item, vrParamSType, ot)) {
                            return false;
                        }
                        newarray.SetValue(item, i);
                    }
                }
                arg = newarray;
            } else if (arg.GetType() == typeof(ObjectHandle)) {
                arg = ((ObjectHandle)arg).Unwrap();
            } else if (arg.GetType() == typeof(int) && typeOfArgument != null && typeOfArgument == typeof(Delegate)) {
                Type classType = typeof(Marshal);
                object[] paramPointer = new object[2];
                BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public;

                // GetDelegateForFunctionPointer is not available in .NET F/W 1.0 or 1.1
                if (classType.GetMethod("GetDelegateForFunctionPointer", flags, null, new Type[] { typeof(IntPtr), typeof(Type) }, null) == null) {
                    throw new Exception("ATEasy procedure callback requires .NET Framework 2.0 or later.");
                }

                // if function pointer is tinyint, It converted as follows
                // ptinyint -#ptr
                // ptinyintNP - 0
                if ((int)arg == 0) {
                    throw new Exception("ATEasy procedure callback contains NoProcedure.");
                } else {
                    paramPointer[0] = new IntPtr((int)arg);
                    paramPointer[1] = (Type)ot;
                    arg = classType.InvokeMember("GetDelegateForFunctionPointer", flags | BindingFlags.InvokeMethod, null, null, paramPointer, null, null, null);
                }
            } else {
                if (typeOfArgument.IsEnum) {
                    // Enum.ToObject maps the raw number onto the enum, for example int 2 to the
                    // member with underlying value 2.
                    arg = Enum.ToObject(typeOfArgument, arg);
                } else {
                    TypeConverter convCommon = TypeDescriptor.GetConverter(arg);
                    if (convCommon == null || !(convCommon.CanConvertTo(typeOfArgument))) {
                        return false;
                    }
                    arg = convCommon.ConvertTo(arg, typeOfArgument);
                }
            }

            return true;
        }

        /// <summary>
        /// Wraps an outgoing value in ObjectHandle and returns true when arg was replaced. At top
        /// level, primitives, enums, strings and arrays of those stay as they are. Inside an array
        /// (bArrayMember), they are wrapped too. For example, object[] {1, "a"} becomes an
        /// ObjectHandle[] of two handles, while int[] {1, 2} is returned unchanged.
        /// </summary>
        public static bool ConvertArgumentOut(ref object arg, bool bArrayMember) {
            if (arg == null) {
                return false;
            }
            Type type = arg.GetType();
            if (type.IsArray) {
                type = type.GetElementType();
            }
            if (!bArrayMember) {
                if (type.IsPrimitive || type.IsEnum) {
                    return false;
                }
            }
            // Excludes element types that are neither value types nor classes, such as an array
            // whose element type is an interface.
            if (!type.IsValueType && !type.IsClass) {
                return false;
            }
            if (!bArrayMember && (type == typeof(string))) {
                return false;
            }
            if (type == typeof(ObjectHandle)) {
                return false;
            }
            if (arg.GetType().IsArray) {
                Array newarray = Array.CreateInstance(typeof(ObjectHandle), ((Array)arg).GetLength(0));
                object item;
                // Elements that return false, such as null or an existing ObjectHandle, are not
                // copied, so their slots stay null.
                for (int i = ((Array)arg).GetLength(0) - 1; i >= 0; i--) {
                    item = ((Array)arg).GetValue(i);
                    if (ConvertArgumentOut(ref item, true)) {
                        newarray.SetValue(item, i);
                    }
                }
                arg = newarray;
            } else {
                arg = new ObjectHandle(arg);
            }
            return true;
        }


        
        /// <summary>
        /// Loads and caches the XML documentation file for an assembly. When no file exists, null
        /// is returned and nothing is cached, so the next call searches again. XmlResolver is null
        /// so no external resources are fetched while loading. A load exception propagates, and the
        /// finally block still releases the lock.
        /// </summary>
        public static XmlDocument LoadAssemblyComments(Assembly a) {
            Monitor.Enter(_assemblyDocs.SyncRoot);
            try {
                if (!_assemblyDocs.ContainsKey(a.FullName)) {
                    string p = DetermineXmlPath(a);
                    if (p == null) {
                        return null;
                    }
                    XmlDocument commentsFile = new XmlDocument();
                    commentsFile.XmlResolver = null;
                    commentsFile.Load(p);
                    _assemblyDocs[a.FullName] = commentsFile;
                    return commentsFile;
                } else {
                    return (XmlDocument)_assemblyDocs[a.FullName];
                }
            } finally {
                Monitor.Exit(_assemblyDocs.SyncRoot);
            }
        }


        /// <summary>
        /// Looks for a .xml file with the same base name as the assembly, for example Foo.dll →
        /// Foo.xml. It checks next to the assembly's location first, then in the runtime directory.
        /// </summary>
        private static string DetermineXmlPath(Assembly asm) {

            string[] pathsToTry = new string[] {
                        asm.Location,
                        RuntimeEnvironment.GetRuntimeDirectory() + Path.GetFileName(asm.CodeBase)};

            foreach (string dllPath in pathsToTry) {
                string xmlPath = Path.ChangeExtension(dllPath, ".xml");
                if (File.Exists(xmlPath)) {
                    return xmlPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Formats a parameter list the way XML documentation member IDs do. By-ref "&amp;" becomes
        /// "@", and a multi-dimensional array like System.Int32[,] becomes System.Int32[0:,0:]. No
        /// parameters yields an empty string, matching IDs of parameterless members, which carry no
        /// parentheses.
        /// </summary>
        private static string CreateParamsDescription(ParameterInfo[] parameters) {

            StringBuilder paramsSb = new StringBuilder();
            if (parameters.Length > 0) {
                paramsSb.Append("(");
                for (int i = 0; i < parameters.Length; i++) {
                    Type type = parameters[i].ParameterType;
                    string name = type.FullName;

                    if (name.EndsWith("&")) {
                        name = name.Substring(0, name.Length - 1) + "@";
                    }

                    if (type.IsArray && type.GetArrayRank() > 1) {
                        name = name.Replace(",", "0:,").Replace("]", "0:]");
                    }

                    paramsSb.Append(name);
                    if (i != parameters.Length - 1) {
                        paramsSb.Append(",");
                    }
                }
                paramsSb.Append(")");
            }

            return paramsSb.ToString();
        }

        /// <summary>
        /// Concatenates leaf text depth-first. An empty leaf with a cref attribute contributes the
        /// reference without its two-character prefix, so "T:Ns.Foo" gives "Ns.Foo". Runs of spaces
        /// are then collapsed.
        /// </summary>
        public string GetNodeText(XmlNode node) {

            StringBuilder text = new StringBuilder();

            // there is child node
            if (node.HasChildNodes) {
                for (XmlNode cur = node.FirstChild; cur != null; cur = cur.NextSibling) {
                    text.Append(GetNodeText(cur));
                }
            } 
            
            // there is no child node
            else {
                text.Append(node.InnerText);
                if (text.Length <= 0 && node.Attributes.Count > 0 && node.Attributes[0].Name == "cref") {
                    text.Append(node.Attributes[0].InnerText.Substring(2));
                }
            }

            // replave CR LF to SPace
            text.Replace("\r\n", " ");
            int nPreLength = 0;
            // Each pass halves space runs, so four spaces become two and then one. The loop stops
            // once a pass leaves the length unchanged.
            while (nPreLength != text.Length) {
                nPreLength = text.Length;
                text.Replace("  ", " ");
            }

            return text.ToString();
        }


        /// <summary>
        /// Returns the description in slot 0 and then (name, text) pairs for parameters at 1+2i and
        /// 2+2i. A DescriptionAttribute on the member takes precedence over XML documentation. A
        /// null member yields a single empty string.
        /// </summary>
        public string[] GetDescription(MemberInfo mi) {

            StringBuilder sb = new StringBuilder();
            XmlNode assemblyMember = null;
            XmlNode summaryNode = null;
            XmlNode returnsNode = null;
            XmlNode remarksNode = null;
            XmlNode exampleNode = null;
            XmlNodeList paramsNodeList = null;
            DescriptionAttribute[] vda;
            ParameterInfo[] vpi = null;
            string[] vsData = new string[1];

            if (mi != null) {

                vda = (DescriptionAttribute[])mi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (vda != null && vda.GetLength(0) > 0) {
                    sb = new StringBuilder(vda[0].Description);
                    switch (mi.MemberType) {
                        case MemberTypes.Constructor:
                            vpi = ((ConstructorInfo)mi).GetParameters();
                            break;
                        case MemberTypes.Method:
                            vpi = ((MethodInfo)mi).GetParameters();
                            break;
                    }
                    if (vpi != null && vpi.GetLength(0) > 0) {

                        // check if all description is assigned
                        for (int i = 0; i < vpi.GetLength(0); i++) {
                            vda = (DescriptionAttribute[])vpi[i].GetCustomAttributes(typeof(DescriptionAttribute), false);
                            if (vda != null && vda.GetLength(0) > 0) {
                                // The pair slots are allocated on the first parameter that has a
                                // description. Parameters without one leave their slots null, and
                                // with none at all only slot 0 is returned.
                                if (vsData.GetLength(0) <= 1) {
                                    vsData = new string[1 + vpi.GetLength(0) * 2];
                                }
                                vsData[1 + i * 2] = vpi[i].Name;
                                vsData[1 + i * 2 + 1] = vda[0].Description;
                            }
                        }                   
                    }
                } else {

                    // Get comment node from XML (if there is no assigned description)
                    assemblyMember = GetComments(mi);
                    if (assemblyMember != null) {

                        // Get child nodes in MSDN sequence
                        summaryNode = assemblyMember.SelectSingleNode("summary");
                        returnsNode = assemblyMember.SelectSingleNode("returns");
                        remarksNode = assemblyMember.SelectSingleNode("remarks");
                        exampleNode = assemblyMember.SelectSingleNode("example");

                        // Add summary node first
                        if (summaryNode != null) {
                            sb.Append(GetNodeText(summaryNode));
                        }

                        // Add return node next
                        if (returnsNode != null) {
                            sb.Append("Return :\n");
                            sb.Append(GetNodeText(returnsNode));
                            sb.Append("\n");
                        }

                        // Add remarks node next
                        if (remarksNode != null) {
                            sb.Append("Remarks :\n");
                            sb.Append(GetNodeText(remarksNode));
                            sb.Append("\n");
                        }

                        // Add example node next
                        if (exampleNode != null) {
                            sb.Append("Example :\n");
                            sb.Append(GetNodeText(exampleNode));
                            sb.Append("\n");
                        }
                    }

                    // Get param nodes
                    paramsNodeList = (assemblyMember != null) ? assemblyMember.SelectNodes("param") : null;
                    if (paramsNodeList != null && paramsNodeList.Count > 0) {
                        // Pairs follow the order of the param elements in the XML. An element
                        // without a name attribute leaves its two slots null.
                        vsData = new string[1 + paramsNodeList.Count * 2];
                        for (int i = 0; i < paramsNodeList.Count; i++) {
                            assemblyMember = paramsNodeList.Item(i);
                            if (assemblyMember != null && assemblyMember.Attributes != null) {
                                for (int j = 0; j < assemblyMember.Attributes.Count; j++) {
                                    if (String.Compare(assemblyMember.Attributes.Item(j).Name, "name", true) == 0) {
                                        vsData[1 + i * 2] = assemblyMember.Attributes.Item(j).Value;
                                        vsData[1 + i * 2 + 1] = GetNodeText(assemblyMember);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            vsData[0] = sb.ToString();

            return vsData;
        }


        /// <summary>
        /// Builds the XPath for a member's documentation entry using ID prefixes M:, F:, P:, E: and
        /// T:, with nested-type "+" written as ".". For example, Bar(int, ref string) on Ns.Foo
        /// gives "M:Ns.Foo.Bar(System.Int32,System.String@)". Returns null for other member kinds
        /// or when no documentation file is found.
        /// </summary>
        private static XmlNode GetComments(MemberInfo mi) {

            Type t = mi is Type ? (Type)mi : mi.DeclaringType;
            XmlDocument commentsFile = LoadAssemblyComments(t.Assembly);
            if (commentsFile == null) {
                return null;
            }

            string typeFullNodeName = t.FullName.Replace("+", ".");

            string query;
            switch (mi.MemberType) {
                case MemberTypes.Constructor:
                    query = "//member[@name='M:" + typeFullNodeName + ".#ctor" + CreateParamsDescription(((ConstructorInfo)mi).GetParameters()) + "']";
                    break;
                case MemberTypes.Method:
                    query = "//member[@name='M:" + typeFullNodeName + "." + mi.Name + CreateParamsDescription(((MethodInfo)mi).GetParameters());

                    // if function is 'op_Implicit' or 'op_Explicit'
                    // add signiture tag '~{...}'
                    if (mi.Name == "op_Implicit" || mi.Name == "op_Explicit") {
                        // Conversion operators differ only by return type, so their IDs append it
                        // after "~".
                        query += "~{" + ((MethodInfo)mi).ReturnType.FullName + "}";
                    }
                    query += "']";

                    break;
                case MemberTypes.Field:
                    query = "//member[@name='F:" + typeFullNodeName + "." + mi.Name + "']";
                    break;
                case MemberTypes.Property:
                    query = "//member[@name='P:" + typeFullNodeName + "." + mi.Name + CreateParamsDescription(((PropertyInfo)mi).GetIndexParameters()) + "']";
                    break;
                case MemberTypes.Event:
                    query = "//member[@name='E:" + typeFullNodeName + "." + mi.Name + "']";
                    break;
                case MemberTypes.TypeInfo:
                case MemberTypes.NestedType:
                    query = "//member[@name='T:" + typeFullNodeName + "']";
                    break;
                default:
                    return null;
            }

            return commentsFile.SelectSingleNode(query);
        }
    }
}

// Stand-in for Mirror's weaver, run by the build over the compiled game (src/Billiards.csproj, target MirrorWeave):
// at the top of each [Command], [ClientRpc] and [TargetRpc] method it puts
//     if (Mirror.RemoteCalls.Route(this, "Method:parameterCount", new object[] { arguments })) return;
// so that the Mirror stand-in sends the call where it must run (stubs/Mirror/RemoteCalls.cs). A method already
// woven is left as it is, and an assembly with nothing to weave is not written.
// Arguments: the assembly, then its references' folders joined by ';'.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MirrorWeaver
{
    /// <summary>
    /// Mirror's own weaver moves each remote method's body into a generated UserCode_ method,
    /// writes serialization and send code in its place, and turns SyncVar fields into properties.
    /// This stub does none of that: it leaves each body where it is and only inserts, at the first
    /// instruction, a call to RemoteCalls.Route with the arguments boxed into an object array. When
    /// Route returns true, the method returns at once.
    /// </summary>
    public static class Program
    {
        static readonly string[] RemoteAttributes = { "Mirror.CommandAttribute", "Mirror.ClientRpcAttribute", "Mirror.TargetRpcAttribute" };

        public static int Main(string[] args)
        {
            string path = args[0];
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var resolver = new DefaultAssemblyResolver();
            foreach (string dir in (args.Length > 1 ? args[1] : "").Split(';').Where(d => d != "")) resolver.AddSearchDirectory(dir);
            var reading = new ReaderParameters { ReadSymbols = symbols, AssemblyResolver = resolver };
            if (symbols)
            {
                reading.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
                reading.SymbolReaderProvider = new PortablePdbReaderProvider();
            }
            int woven = 0;
            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), reading))
            {
                AssemblyNameReference mirror = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Mirror");
                if (mirror == null) return 0;
                var route = new MethodReference("Route", module.TypeSystem.Boolean, new TypeReference("Mirror", "RemoteCalls", module, mirror));
                route.Parameters.Add(new ParameterDefinition(new TypeReference("Mirror", "NetworkBehaviour", module, mirror)));
                route.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
                route.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
                foreach (MethodDefinition m in module.GetTypes().SelectMany(t => t.Methods).ToList())
                {
                    if (!m.HasBody || m.IsStatic || m.ReturnType.MetadataType != MetadataType.Void) continue;
                    if (!m.CustomAttributes.Any(a => RemoteAttributes.Contains(a.AttributeType.FullName)) || Woven(m)) continue;
                    Weave(m, route);
                    woven++;
                }
                if (woven > 0)
                {
                    // written whole once woven, so a failure leaves the compiled assembly as it was
                    var dll = new MemoryStream();
                    var symbolStream = new MemoryStream();
                    module.Write(dll, new WriterParameters { WriteSymbols = symbols, SymbolStream = symbolStream, SymbolWriterProvider = new PortablePdbWriterProvider() });
                    File.WriteAllBytes(path, dll.ToArray());
                    if (symbols) File.WriteAllBytes(pdb, symbolStream.ToArray());
                }
            }
            Console.WriteLine("MirrorWeaver: " + woven + " remote call method(s) woven in " + Path.GetFileName(path));
            return 0;
        }

        static bool Woven(MethodDefinition m)
        {
            return m.Body.Instructions.Any(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference r && r.Name == "Route" && r.DeclaringType.FullName == "Mirror.RemoteCalls");
        }

        static void Weave(MethodDefinition m, MethodReference route)
        {
            ILProcessor il = m.Body.GetILProcessor();
            Instruction first = m.Body.Instructions[0];
            var code = new[]
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, m.Name + ":" + m.Parameters.Count),
                il.Create(OpCodes.Ldc_I4, m.Parameters.Count),
                il.Create(OpCodes.Newarr, m.Module.TypeSystem.Object),
            }.ToList();
            foreach (ParameterDefinition p in m.Parameters)
            {
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, p.Index));
                code.Add(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) code.Add(il.Create(OpCodes.Box, p.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            code.Add(il.Create(OpCodes.Call, route));
            code.Add(il.Create(OpCodes.Brfalse, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (Instruction i in code) il.InsertBefore(first, i);
        }
    }
}

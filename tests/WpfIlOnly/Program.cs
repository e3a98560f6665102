using Mono.Cecil;
using Mono.Cecil.Cil;

// Writes IL-only, AnyCPU copies of WindowsBase and PresentationCore from args[0] into args[1],
// so that WPF's value types (Color, Point) load in tests on Linux. Build plumbing, not part of the program.
Directory.CreateDirectory(args[1]);
var resolver = new DefaultAssemblyResolver();
resolver.AddSearchDirectory(args[0]);
foreach (var name in new[] { "WindowsBase", "PresentationCore" })
{
    using var asm = AssemblyDefinition.ReadAssembly(Path.Combine(args[0], name + ".dll"),
        new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = false });
    var module = asm.MainModule;
    module.Attributes = (module.Attributes | ModuleAttributes.ILOnly)
        & ~(ModuleAttributes.ILLibrary | ModuleAttributes.StrongNameSigned | ModuleAttributes.Required32Bit);
    module.Architecture = TargetArchitecture.I386;
    if (name == "PresentationCore")
    {
        var init = module.GetType("<Module>").Methods.Where(m => m.IsConstructor && m.IsStatic)
            .Concat(module.Types.Where(t => t.Name == "ModuleInitializer").SelectMany(t => t.Methods).Where(m => m.Name == "Initialize"));
        foreach (var m in init.ToList())
        {
            m.Body = new MethodBody(m);
            m.Body.GetILProcessor().Emit(OpCodes.Ret);
        }
    }
    asm.Write(Path.Combine(args[1], name + ".dll"));
}

// Build step: System.Data.SQLite.EF6 1.0.115.5 calls SQLiteConnection.ParseConnectionString(string, bool, bool),
// which System.Data.SQLite 2.0.4 has only with a fourth bool (strict). Writes a copy whose call passes false as the fourth argument.
// The provider also reads back generated keys with last_rows_affected(), a function 2.0.4 no longer registers: SQLite's own changes() says the same.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

var module = ModuleDefinition.ReadModule(args[0]);
foreach (var method in module.Types.SelectMany(t => t.Methods).Where(m => m.HasBody))
{
    var il = method.Body.GetILProcessor();
    foreach (var text in method.Body.Instructions.Where(i => i.OpCode == OpCodes.Ldstr && ((string)i.Operand).Contains("last_rows_affected()")))
    {
        text.Operand = ((string)text.Operand).Replace("last_rows_affected()", "changes()");
    }
    foreach (var call in method.Body.Instructions.Where(i => i.Operand is MethodReference r && r.Name == "ParseConnectionString" && r.Parameters.Count == 3).ToList())
    {
        var target = (MethodReference)call.Operand;
        var patched = new MethodReference(target.Name, target.ReturnType, target.DeclaringType) { HasThis = target.HasThis };
        foreach (var parameter in target.Parameters)
        {
            patched.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
        }
        patched.Parameters.Add(new ParameterDefinition(module.TypeSystem.Boolean));
        il.InsertBefore(call, il.Create(OpCodes.Ldc_I4_0));
        call.Operand = patched;
    }
}
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
module.Write(args[1]);

// Stand-in for the ReactiveUI.Fody weaver: rewrites setters of [Reactive] auto-properties of ReactiveObject classes to call RaiseAndSetIfChanged.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning() { yield return "ReactiveUI"; }

    public override void Execute()
    {
        var raiseDef = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
            .Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4);
        var raise = ModuleDefinition.ImportReference(raiseDef);

        // Only properties marked [Reactive] are rewritten here. The published ReactiveUI.Fody
        // weaver also rewrites properties marked [ObservableAsProperty]; this stub leaves those
        // untouched.
        foreach (var type in ModuleDefinition.GetTypes().Where(t => t.IsClass && IsReactiveObject(t)))
        foreach (var prop in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
        {
            var setter = prop.SetMethod;
            var field = type.Fields.FirstOrDefault(f => f.Name == $"<{prop.Name}>k__BackingField");
            if (setter == null || field == null || setter.IsStatic)
                throw new WeavingException($"[Reactive] requires a non-static auto-property with a setter: {type.FullName}.{prop.Name}");

            TypeReference self = type.HasGenericParameters ? type.MakeGenericInstanceType(type.GenericParameters.ToArray()) : (TypeReference)type;
            FieldReference fieldRef = type.HasGenericParameters ? new FieldReference(field.Name, field.FieldType, self) : (FieldReference)field;
            var call = new GenericInstanceMethod(raise);
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(prop.PropertyType);

            var body = setter.Body;
            body.Instructions.Clear();
            body.ExceptionHandlers.Clear();
            body.Variables.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, fieldRef);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, prop.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }
    }

    bool IsReactiveObject(TypeDefinition type)
    {
        for (var t = type; t != null; t = t.BaseType?.Resolve())
            if (t.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject")) return true;
        return false;
    }
}

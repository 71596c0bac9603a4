using Mono.Cecil;
using Mono.Cecil.Cil;

namespace YoutubersLifeFixes;
// Small Mono.Cecil utility methods for finding types, methods and fields in the game's code and for inserting IL.
public static class CecilHelpers
{
    // Finds a type (e.g. "AI_Colaborator") in a module, or fails with a clear message
    public static TypeDefinition FindType(ModuleDefinition module, string typeName)
    {
        // Matches the full type name, namespace included.
        TypeDefinition found = module.GetType(typeName);

        if (found == null)
        {
            throw new System.Exception("Type " + typeName + " not found");
        }

        return found;
    }

    // Finds a type that is not from this module but from one of the assemblies it references, like DAO.Event
    public static TypeDefinition FindReferencedType(ModuleDefinition module, string fullName)
    {
        // Look through the referenced assemblies
        foreach (AssemblyNameReference reference in module.AssemblyReferences)
        {
            // References are searched in the order the module lists them, and the first assembly
            // declaring the type wins. A reference that resolves to null is skipped.
            AssemblyDefinition assembly = module.AssemblyResolver.Resolve(reference);

            if (assembly == null)
            {
                continue;
            }

            TypeDefinition found = assembly.MainModule.GetType(fullName);

            if (found != null)
            {
                return found;
            }
        }

        throw new System.Exception("Type " + fullName + " not found in the game's referenced DLLs");
    }

    // Finds a method by name and parameter types. Pass type names in `parameterTypeNames`, e.g. "Int32".
    public static MethodDefinition FindMethod(TypeDefinition type, string methodName, params string[] parameterTypeNames)
    {
        foreach (MethodDefinition method in type.Methods)
        {
            // A method with no parameter type names given only matches a parameterless overload.
            if (method.Name != methodName || method.Parameters.Count != parameterTypeNames.Length)
            {
                continue;
            }

            bool matches = true;
            for (int i = 0; i < parameterTypeNames.Length; i++)
            {
                // Compares the short type name without its namespace, so "Int32" matches
                // System.Int32. The first matching overload in declaration order is returned.
                if (method.Parameters[i].ParameterType.Name != parameterTypeNames[i])
                {
                    matches = false;
                }
            }
            if (matches)
            {
                return method;
            }
        }
        throw new System.Exception(type.Name + "." + methodName + " not found");
    }

    // Finds a type nested inside another one, like EventDAO.EType
    public static TypeDefinition FindNestedType(TypeDefinition type, string nestedName)
    {
        foreach (TypeDefinition nested in type.NestedTypes)
        {
            if (nested.Name == nestedName)
            {
                return nested;
            }
        }

        throw new System.Exception(type.Name + "." + nestedName + " not found");
    }

    // Finds a field by name
    public static FieldDefinition FindField(TypeDefinition type, string fieldName)
    {
        foreach (FieldDefinition field in type.Fields)
        {
            if (field.Name == fieldName)
            {
                return field;
            }
        }

        throw new System.Exception(type.Name + "." + fieldName + " not found");
    }

    // Finds a method by type name and method name in a module
    public static MethodDefinition FindMethod(ModuleDefinition module, string typeName, string methodName)
    {
        // Overloads are not told apart: the first method with this name, in declaration order, is
        // returned.
        TypeDefinition type = FindType(module, typeName);

        foreach (MethodDefinition method in type.Methods)
        {
            if (method.Name == methodName)
            {
                return method;
            }
        }

        throw new System.Exception(typeName + "." + methodName + " not found");
    }

    // Finds a method declared on a type or on one of its base types, with the given number of parameters
    public static MethodDefinition FindMethodInBaseTypes(TypeReference startType, string methodName, int parameterCount)
    {
        // Walks up the inheritance chain. The loop ends when there is no base type or it can't be
        // resolved, and the method then counts as not found.
        TypeDefinition type = startType.Resolve();

        while (type != null)
        {
            foreach (MethodDefinition method in type.Methods)
            {
                if (method.Name == methodName && method.Parameters.Count == parameterCount)
                {
                    return method;
                }
            }
            type = type.BaseType == null ? null : type.BaseType.Resolve();
        }
        throw new System.Exception(startType.Name + "." + methodName + " not found");
    }

    // Finds the first method with the given name that a method calls
    public static MethodReference FindCalledMethod(MethodDefinition method, string calledName)
    {
        foreach (Instruction instruction in method.Body.Instructions)
        {
            if (IsCall(instruction, calledName))
            {
                // The reference is returned as the call uses it, so it can be emitted again in
                // this module without importing it.
                return (MethodReference)instruction.Operand;
            }
        }
        throw new System.Exception(method.Name + ": call to " + calledName + " not found");
    }

    // Reads an enum value by member name
    public static int GetEnumValue(TypeDefinition enumType, string memberName)
    {
        FieldDefinition member = FindField(enumType, memberName);
        // Convert.ToInt32 accepts any enum underlying type but throws OverflowException for values
        // outside the Int32 range.
        return System.Convert.ToInt32(member.Constant);
    }

    public static bool IsCall(Instruction instruction, string methodName)
    {
        return IsCall(instruction, methodName, null);
    }

    // Whether an instruction calls the named method, optionally only when it is declared on the named type
    public static bool IsCall(Instruction instruction, string methodName, string declaringTypeName)
    {
        if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
        {
            return false;
        }

        // Call and callvirt always carry a method reference as their operand.
        MethodReference method = (MethodReference)instruction.Operand;

        if (method.Name != methodName)
        {
            return false;
        }

        // The declaring type is compared by its short name only.
        return declaringTypeName == null || method.DeclaringType.Name == declaringTypeName;
    }

    // Whether an instruction reads the named field from the object on the top of the stack
    public static bool IsFieldLoad(Instruction instruction, string fieldName)
    {
        FieldReference field = instruction.Operand as FieldReference;

        // Only instance field loads count. ldsfld and ldflda are not matched.
        return instruction.OpCode == OpCodes.Ldfld && field != null && field.Name == fieldName;
    }

    // Whether a method calls the named method somewhere in its body
    public static bool ContainsCall(MethodDefinition method, string methodName)
    {
        foreach (Instruction instruction in method.Body.Instructions)
        {
            if (IsCall(instruction, methodName))
            {
                return true;
            }
        }
        return false;
    }

    public static void InsertBefore(ILProcessor il, Instruction target, params Instruction[] instructions)
    {
        // Each instruction goes in front of `target`, which keeps the given order. Jumps aimed at
        // `target` still land on it and so bypass the inserted code.
        foreach (Instruction instruction in instructions)
        {
            il.InsertBefore(target, instruction);
        }
    }

    public static void InsertAfter(ILProcessor il, Instruction target, params Instruction[] instructions)
    {
        // Each instruction goes after the previously inserted one. Inserting each one directly
        // after `target` would reverse their order.
        Instruction previous = target;

        foreach (Instruction instruction in instructions)
        {
            il.InsertAfter(previous, instruction);
            previous = instruction;
        }
    }
}

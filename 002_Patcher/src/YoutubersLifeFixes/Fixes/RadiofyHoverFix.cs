/*
 * Rewrites UIRadioPrefab so the station card's hover buttons are hidden only when the mouse is
 * actually outside the fullSlot rectangle. The original exit logic ends up as HideHoverButtons,
 * either by renaming onPointerExit or by keeping an existing HideHoverButtons. A new onPointerExit
 * then calls the generated IsPointerOverStation and calls HideHoverButtons only when that returns
 * false. Presence of IsPointerOverStation marks the type as done, so a rerun changes nothing.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace YoutubersLifeFixes.Fixes;

public class RadiofyHoverFix : IFix
{
    private const string HideMethodName = "HideHoverButtons";
    private const string IsOverMethodName = "IsPointerOverStation";

    public string Name => "Radiofy station buttons can be clicked";

    public bool Apply(ModuleDefinition module)
    {
        var stationType = CecilHelpers.FindType(module, "UIRadioPrefab");
        if (HasMethod(stationType, IsOverMethodName))
            return false;

        MethodDefinition hideButtons;
        // If HideHoverButtons already exists but IsPointerOverStation does not, that method is
        // reused and the current onPointerExit is discarded instead of being renamed.
        if (HasMethod(stationType, HideMethodName))
        {
            hideButtons = CecilHelpers.FindMethod(module, "UIRadioPrefab", HideMethodName);
            // The old onPointerExit is dropped because a new method with the same name is added
            // below.
            stationType.Methods.Remove(CecilHelpers.FindMethod(module, "UIRadioPrefab", "onPointerExit"));
            // Also removes the first this / string / CancelInvoke sequence from onPointerEnter;
            // see RemoveCancelInvoke.
            RemoveCancelInvoke(CecilHelpers.FindMethod(module, "UIRadioPrefab", "onPointerEnter"));
        }
        else
        {
            // Renaming keeps the original exit body callable as HideHoverButtons and frees the
            // onPointerExit name for the new wrapper.
            hideButtons = CecilHelpers.FindMethod(module, "UIRadioPrefab", "onPointerExit");
            hideButtons.Name = HideMethodName;
        }
        var isPointerOverStation = CreateIsPointerOverStation(module, stationType);
        stationType.Methods.Add(isPointerOverStation);
        stationType.Methods.Add(CreatePointerExit(module, isPointerOverStation, hideButtons));
        return true;
    }

    /// <summary>
    /// Builds the equivalent of `if (!IsPointerOverStation()) HideHoverButtons();`. Both calls use
    /// call rather than callvirt on this, so the exact UIRadioPrefab methods run without virtual
    /// dispatch.
    /// </summary>
    private static MethodDefinition CreatePointerExit(ModuleDefinition module,
        MethodDefinition isPointerOverStation, MethodDefinition hideButtons)
    {
        const MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
        var method = new MethodDefinition("onPointerExit", attributes, module.TypeSystem.Void);
        var il = method.Body.GetILProcessor();
        // ret is created first so that brtrue can target it before it is appended as the last
        // instruction.
        var ret = il.Create(OpCodes.Ret);

        il.Append(il.Create(OpCodes.Ldarg_0));                               // this
        il.Append(il.Create(OpCodes.Call, isPointerOverStation));
        il.Append(il.Create(OpCodes.Brtrue, ret));                           // pointer still on the card?
        il.Append(il.Create(OpCodes.Ldarg_0));                               // this
        il.Append(il.Create(OpCodes.Call, hideButtons));                     // no
        il.Append(ret);                                                      // yes: keep the buttons
        return method;
    }

    /// <summary>
    /// Builds a bool method with the following steps. It finds the Canvas above fullSlot and takes
    /// that canvas's root canvas. It uses the root's worldCamera unless no canvas was found or
    /// renderMode is 0 (overlay). It then returns
    /// RectTransformUtility.RectangleContainsScreenPoint(fullSlot's RectTransform, mouse position,
    /// camera).
    /// </summary>
    private static MethodDefinition CreateIsPointerOverStation(ModuleDefinition module, TypeDefinition stationType)
    {
        var canvasField = CecilHelpers.FindField(stationType, "fullSlot");

        var gameObjectType = CecilHelpers.FindReferencedType(module, "UnityEngine.GameObject");
        var componentType = CecilHelpers.FindReferencedType(module, "UnityEngine.Component");
        var rectTransformType = CecilHelpers.FindReferencedType(module, "UnityEngine.RectTransform");
        var canvasType = CecilHelpers.FindReferencedType(module, "UnityEngine.Canvas");
        var cameraType = CecilHelpers.FindReferencedType(module, "UnityEngine.Camera");
        var inputType = CecilHelpers.FindReferencedType(module, "UnityEngine.Input");
        var vector2Type = CecilHelpers.FindReferencedType(module, "UnityEngine.Vector2");
        var rectTransformUtilityType = CecilHelpers.FindReferencedType(module, "UnityEngine.RectTransformUtility");
        // System.Type is taken from the module that defines System.Object, so typeof(Canvas) can
        // be emitted as ldtoken followed by GetTypeFromHandle.
        var typeType = module.TypeSystem.Object.Resolve().Module.GetType("System.Type");

        var get_transform = module.ImportReference(CecilHelpers.FindMethod(gameObjectType, "get_transform"));
        // The Type overload returns Component, which is why the result is cast to Canvas below.
        var getComponentInParent =
            module.ImportReference(CecilHelpers.FindMethod(componentType, "GetComponentInParent", "Type"));
        var getTypeFromHandle = module.ImportReference(
            CecilHelpers.FindMethod(typeType, "GetTypeFromHandle", "RuntimeTypeHandle"));
        var get_rootCanvas = module.ImportReference(CecilHelpers.FindMethod(canvasType, "get_rootCanvas"));
        var get_renderMode = module.ImportReference(CecilHelpers.FindMethod(canvasType, "get_renderMode"));
        var get_worldCamera = module.ImportReference(CecilHelpers.FindMethod(canvasType, "get_worldCamera"));
        var get_mousePosition =
            module.ImportReference(CecilHelpers.FindMethod(inputType, "get_mousePosition"));
        // Input.mousePosition is a Vector3; the implicit conversion drops z to match the Vector2
        // parameter of RectangleContainsScreenPoint.
        var vector2FromVector3 =
            module.ImportReference(
                CecilHelpers.FindMethod(vector2Type, "op_Implicit", "Vector3"));
        var rectContains = module.ImportReference(
            CecilHelpers.FindMethod(rectTransformUtilityType, "RectangleContainsScreenPoint",
                "RectTransform", "Vector2", "Camera"));

        const MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
        var method = new MethodDefinition(IsOverMethodName, attributes, module.TypeSystem.Boolean);
        // InitLocals makes both locals start null. On the overlay and no-canvas paths worldCamera
        // stays null, which is the camera value passed for overlay canvases.
        var rootCanvas = new VariableDefinition(module.ImportReference(canvasType));
        var worldCamera = new VariableDefinition(module.ImportReference(cameraType));
        method.Body.Variables.Add(rootCanvas);
        method.Body.Variables.Add(worldCamera);
        method.Body.InitLocals = true;

        var il = method.Body.GetILProcessor();
        // overlayRender is the ldarg.0 that begins the final hit test. Both early branches jump to
        // it, and it also serves as the `this` load for the fullSlot read at the join point.
        var overlayRender = il.Create(OpCodes.Ldarg_0);
        il.Append(il.Create(OpCodes.Ldarg_0));                               // this
        il.Append(il.Create(OpCodes.Ldfld, canvasField));                    // fullSlot
        il.Append(il.Create(OpCodes.Callvirt, get_transform));               // fullSlot.transform
        il.Append(il.Create(OpCodes.Ldtoken, module.ImportReference(canvasType))); // typeof(Canvas)
        il.Append(il.Create(OpCodes.Call, getTypeFromHandle));
        il.Append(il.Create(OpCodes.Callvirt, getComponentInParent));        // GetComponentInParent(typeof(Canvas))
        il.Append(il.Create(OpCodes.Castclass, module.ImportReference(canvasType)));
        il.Append(il.Create(OpCodes.Stloc, rootCanvas));
        il.Append(il.Create(OpCodes.Ldloc, rootCanvas));                     // rootCanvas == null?
        // With no Canvas parent, the branch skips reading rootCanvas and renderMode on a null
        // reference.
        il.Append(il.Create(OpCodes.Brfalse, overlayRender));
        il.Append(il.Create(OpCodes.Ldloc, rootCanvas));
        il.Append(il.Create(OpCodes.Callvirt, get_rootCanvas));              // rootCanvas.rootCanvas
        il.Append(il.Create(OpCodes.Stloc, rootCanvas));
        il.Append(il.Create(OpCodes.Ldloc, rootCanvas));
        il.Append(il.Create(OpCodes.Callvirt, get_renderMode));              // rootCanvas.renderMode
        il.Append(il.Create(OpCodes.Brfalse, overlayRender));                // overlay?
        il.Append(il.Create(OpCodes.Ldloc, rootCanvas));                     // not overlay
        il.Append(il.Create(OpCodes.Callvirt, get_worldCamera));             // rootCanvas.worldCamera
        il.Append(il.Create(OpCodes.Stloc, worldCamera));
        il.Append(overlayRender);                                            // overlay: worldCamera stays null
        il.Append(il.Create(OpCodes.Ldfld, canvasField));                    // fullSlot
        il.Append(il.Create(OpCodes.Callvirt, get_transform));
        // Precondition: fullSlot must belong to a UI hierarchy; castclass throws
        // InvalidCastException if its transform is not a RectTransform.
        il.Append(il.Create(OpCodes.Castclass, module.ImportReference(rectTransformType)));
        il.Append(il.Create(OpCodes.Call, get_mousePosition));               // Input.mousePosition
        il.Append(il.Create(OpCodes.Call, vector2FromVector3));              // (Vector2)
        il.Append(il.Create(OpCodes.Ldloc, worldCamera));                    // worldCamera
        il.Append(il.Create(OpCodes.Call, rectContains));                    // RectTransformUtility.Contains...
        il.Append(il.Create(OpCodes.Ret));
        return method;
    }

    /// <summary>
    /// Deletes only the first ldarg.0 / ldstr / CancelInvoke run, i.e. a this.CancelInvoke("...")
    /// call with its arguments. The bound i + 2 &lt; Count keeps the three-instruction window in
    /// range. When the pattern is absent, the method is left unchanged.
    /// </summary>
    private static void RemoveCancelInvoke(MethodDefinition onPointerEnter)
    {
        var instructions = onPointerEnter.Body.Instructions;
        for (int i = 0; i + 2 < instructions.Count; i++)
        {
            if (instructions[i].OpCode == OpCodes.Ldarg_0 &&
                instructions[i + 1].OpCode == OpCodes.Ldstr &&
                CecilHelpers.IsCall(instructions[i + 2], "CancelInvoke"))
            {
                // Each RemoveAt shifts the rest down, so removing at i three times deletes the
                // instructions at i, i+1 and i+2.
                instructions.RemoveAt(i);
                instructions.RemoveAt(i);
                instructions.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Compares names only, so any overload with that name counts as present.
    /// </summary>
    private static bool HasMethod(TypeDefinition type, string methodName)
    {
        foreach (var method in type.Methods)
        {
            if (method.Name == methodName)
                return true;
        }
        return false;
    }
}

/*
 * Turns four controller stick axes into Func<float> readers by finding same-named static methods
 * on a type given at runtime through reflection. Bind tries a strict zero-argument float method
 * first, then a single bool overload called with its declared default, then any overload whose
 * parameters all carry defaults. When none fits, it warns and returns a reader fixed at zero.
 * Initialize has to run before the four fields are read, since they stay null until then.
 */
using System;
using System.Reflection;

namespace BrushCameraCompatibility {
    internal static class StickInput {
        internal static Func<float> RightStickX, RightStickY, LeftStickX, LeftStickY;

        internal static void Initialize(Type inputType, Action<string> warning) {
            RightStickX = Bind(inputType,"GetJoyRightStickX",warning);
            RightStickY = Bind(inputType,"GetJoyRightStickY",warning);
            LeftStickX = Bind(inputType,"GetJoyLeftStickX",warning);
            LeftStickY = Bind(inputType,"GetJoyLeftStickY",warning);
        }

        internal static Func<float> Bind(Type type, string name, Action<string> warning) {
            // An explicit zero-argument lookup is tried first, before the
            // optional bool overloads.
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo method = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method != null && method.ReturnType == typeof(float))
                return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);

            method = type.GetMethod(
                name, flags, null, new[]{typeof(bool)}, null);
            if (method != null && method.ReturnType == typeof(float)) {
                Func<bool,float> call = (Func<bool,float>)Delegate.CreateDelegate(
                    typeof(Func<bool,float>), method);
                ParameterInfo axis = method.GetParameters()[0];
                // A bool parameter declared with default true is called with true; one with no
                // default, or a non-bool default, gets false.
                bool value = axis.HasDefaultValue && axis.DefaultValue is bool
                    ? (bool)axis.DefaultValue : false;
                return () => call(value);
            }

            foreach (MethodInfo candidate in type.GetMethods(flags)) {
                if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length == 0) continue; // already handled by the strict case
                object[] arguments = new object[parameters.Length];
                bool defaults = true;
                for (int index = 0; index < parameters.Length; index++) {
                    // A candidate is rejected at its first by-ref or non-defaulted parameter; the
                    // first fully defaulted one in GetMethods order wins, and its argument array
                    // is reused for every call.
                    if (!parameters[index].HasDefaultValue ||
                        parameters[index].ParameterType.IsByRef) {
                        defaults = false;
                        break;
                    }
                    arguments[index] = parameters[index].DefaultValue;
                }
                if (defaults) return () => (float)candidate.Invoke(null, arguments);
            }
            warning("PaintYourBuild: unsupported controller axis " + name +
                ". This axis is disabled; keyboard/mouse remain available.");
            return () => 0f;
        }
    }
}

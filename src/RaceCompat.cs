using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimPlayerScaling
{
    // Mod de raça (Fantasy/Norse): o componente RaceBodyShape dele aplica a forma
    // da raça no mesmo corpo em que o nosso mexe com os sliders Peso e Músculos.
    //
    // Pra juntar os dois: pega a forma da raça, mistura a nossa por cima e recria
    // o componente dela com a forma combinada.
    //
    // É tudo por reflection e nome de tipo: se a versão do mod de raça mudar os
    // campos, deixa de achar e a forma da raça fica como está.
    internal static class RaceCompat
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// The copy is shallow, so Combine writes into a new object and never into Base; reference
        /// fields stay shared with the race shape.
        /// </summary>
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", Any);
        /// <summary>
        /// An entry is dropped by Forget when ScaleBody is destroyed, or when the piece no longer
        /// has a RaceBodyShape.
        /// </summary>
        private static readonly Dictionary<GameObject, State> States = new Dictionary<GameObject, State>();

        private class State
        {
            internal Component Comp;
            internal object Base;      // a forma da raça, a gente nunca muda ela
            internal object Applied;   // o que a gente botou na peça
            /// <summary>
            /// Empty means only the race shape is on the piece. So a first call with mine null
            /// returns early without rebuilding.
            /// </summary>
            internal string Key = ""; // nossa forma aplicada por cima
        }

        private static Component Find(GameObject go)
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c != null && c.GetType().Name == "RaceBodyShape") return c;
            }
            return null;
        }

        // mine = a nossa forma, ou null pra deixar só a da raça
        internal static void Apply(GameObject go, BodyShape mine)
        {
            Component comp = Find(go);
            if (comp == null) { States.Remove(go); return; }

            Type type = comp.GetType();
            FieldInfo shapeField = type.GetField("Shape", Any);
            object current = shapeField != null ? shapeField.GetValue(comp) : null;
            // There is no Shape field or no value: the race body is left as it is and any stored
            // state is kept.
            if (current == null) return;

            State st;
            if (!States.TryGetValue(go, out st) || st.Comp != comp)
            {
                // primeira vez na peça (ou ela recriou o componente): a que tá lá é a da raça
                st = new State { Comp = comp, Base = current, Applied = current };
                States[go] = st;
            }
            else if (current != st.Applied)
            {
                // a raça trocou a forma por conta própria
                st.Base = current;
                st.Applied = current;
                st.Key = "";
            }

            string key = mine != null ? mine.Key : "";
            // Same key as last time: skip the rebuild, which destroys and re-adds the component.
            if (key == st.Key) return;

            object final = mine != null ? Combine(st.Base, mine) : st.Base;
            Component fresh = Rebuild(go, comp, type, shapeField, final);
            // se deu erro, não marca a forma como aplicada
            if (fresh == null) return;

            // Storing the rebuilt component keeps the next call's st.Comp != comp check from
            // treating it as new.
            st.Comp = fresh;
            st.Applied = final;
            st.Key = key;
        }

        // cada campo float com o mesmo nome nas duas formas: BellyOut soma,
        // o resto multiplica a da raça pela nossa
        private static object Combine(object raceShape, BodyShape mine)
        {
            object final = Clone.Invoke(raceShape, null);
            foreach (FieldInfo f in raceShape.GetType().GetFields(Any))
            {
                if (f.FieldType != typeof(float)) continue;
                FieldInfo g = typeof(BodyShape).GetField(f.Name, Any);
                if (g == null) continue;

                float r = (float)f.GetValue(raceShape);
                float m = (float)g.GetValue(mine);
                // For example, race 1.1 times ours 0.9 gives 0.99, while BellyOut 0.2 plus 0.1
                // gives 0.3.
                f.SetValue(final, f.Name == "BellyOut" ? r + m : r * m);
            }
            return final;
        }

        // recria o componente da raça com a forma nova, levando junto as orelhas
        // escondidas; devolve o componente novo, ou null se deu erro
        private static Component Rebuild(GameObject go, Component old, Type type, FieldInfo shapeField, object shape)
        {
            try
            {
                FieldInfo earSpaceField = type.GetField("_earSpace", Any);
                FieldInfo earMeshField = type.GetField("_earMesh", Any);
                // The ear data is read from the old component before it is destroyed, so it can be
                // handed to the new one.
                Transform earSpace = earSpaceField?.GetValue(old) as Transform;
                Mesh earMesh = earMeshField?.GetValue(old) as Mesh;

                // Immediate, not deferred, so Find never sees the old and new RaceBodyShape side
                // by side.
                UnityEngine.Object.DestroyImmediate(old);

                Component fresh = go.AddComponent(type);
                shapeField.SetValue(fresh, shape);
                if (earSpace != null && earMesh != null)
                    type.GetMethod("HideEars", Any)?.Invoke(fresh, new object[] { earSpace, earMesh });
                type.GetMethod("ApplyNow", Any)?.Invoke(fresh, null);
                return fresh;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Não deu pra aplicar peso/músculos no corpo da raça: " + ex.Message);
                return null;
            }
        }

        internal static void Forget(GameObject go)
        {
            States.Remove(go);
        }
    }
}

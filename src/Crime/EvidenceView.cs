/*
 * Builds and drives the scene object for one piece of evidence. Create makes a GameObject at the
 * evidence position and attaches this component with the Evidence and its LawDirector. It adds
 * primitive meshes chosen by the Kind string and one trigger box collider. The interaction methods
 * hand off to LawDirector: the normal prompt and action clean the item up, and the dark ones
 * search the body. Each acts only while Data.OnScene is true.
 */
using UnityEngine;
using Ancient.Core;
using Ancient.Player;

namespace Ancient.Crime
{
    /// <summary>
    /// Implements both the ordinary and the dark interaction, so one object offers two actions.
    /// </summary>
    public class EvidenceView : MonoBehaviour, IInteractable, IDarkInteractable
    {
        public Evidence Data;
        public LawDirector Law;

        public static GameObject Create(Evidence e, LawDirector law, Transform parent)
        {
            var go = new GameObject($"Evidence {e.Kind} {e.Id}");
            go.transform.SetParent(parent, false);
            // Position is assigned in world space after parenting, so e.Position is the world
            // location whatever the parent's transform.
            go.transform.position = e.Position;
            var view = go.AddComponent<EvidenceView>();
            view.Data = e;
            view.Law = law;

            // simple scene art per kind
            switch (e.Kind)
            {
                case "body":
                    // The body is a capsule laid flat by 90 degrees about x, with a sphere head
                    // beside it and a thin dark disc of blood beneath.
                    Part(go, PrimitiveType.Capsule, new Vector3(0, 0.22f, 0), new Vector3(0.5f, 0.75f, 0.42f),
                        new Color(0.5f, 0.47f, 0.4f)).transform.localRotation = Quaternion.Euler(90, 30, 0);
                    Part(go, PrimitiveType.Sphere, new Vector3(-0.38f, 0.2f, 0.66f), Vector3.one * 0.24f,
                        Rendering.InkMaterials.Skin);
                    Part(go, PrimitiveType.Cylinder, new Vector3(0.2f, 0.01f, -0.1f), new Vector3(1.4f, 0.005f, 1.1f),
                        new Color(0.35f, 0.05f, 0.04f));
                    break;
                case "blood":
                    Part(go, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.9f, 0.006f, 0.7f), new Color(0.38f, 0.06f, 0.05f));
                    break;
                case "cloth":
                    Part(go, PrimitiveType.Cube, new Vector3(0, 0.03f, 0), new Vector3(0.35f, 0.04f, 0.14f),
                        new Color(0.62f, 0.58f, 0.48f));
                    break;
                case "footprints":
                    // Four prints alternate sides: x is -0.12 for even i and 0.13 for odd i, each
                    // step 0.45 further along z.
                    for (int i = 0; i < 4; i++)
                        Part(go, PrimitiveType.Cylinder, new Vector3((i % 2) * 0.25f - 0.12f, 0.005f, i * 0.45f),
                            new Vector3(0.12f, 0.004f, 0.26f), new Color(0.25f, 0.2f, 0.15f));
                    break;
                case "prymarks":
                    Part(go, PrimitiveType.Cube, new Vector3(0, 1f, 0), new Vector3(0.5f, 0.06f, 0.06f), new Color(0.2f, 0.16f, 0.12f));
                    break;
                case "struggle":
                    Part(go, PrimitiveType.Cube, new Vector3(0.1f, 0.05f, 0f), new Vector3(0.4f, 0.1f, 0.3f),
                        new Color(0.45f, 0.4f, 0.32f)).transform.localRotation = Quaternion.Euler(0, 40, 70);
                    break;
                // Unknown kinds still get a small grey cube, so each evidence object has something
                // visible.
                default:
                    Part(go, PrimitiveType.Cube, new Vector3(0, 0.08f, 0), new Vector3(0.2f, 0.16f, 0.2f),
                        new Color(0.3f, 0.3f, 0.3f));
                    break;
            }

            // One trigger on the root covers all the parts; the body gets a longer box to match
            // its length.
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = new Vector3(0, 0.3f, 0);
            col.size = e.Kind == "body" ? new Vector3(1.4f, 0.8f, 1.8f) : new Vector3(0.9f, 0.8f, 0.9f);
            return go;
        }

        private static GameObject Part(GameObject root, PrimitiveType t, Vector3 pos, Vector3 scale, Color c)
        {
            var g = GameObject.CreatePrimitive(t);
            // Each primitive's own collider is removed so only the root trigger is hit.
            Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(root.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = Rendering.InkMaterials.Get(c, 0.35f);
            return g;
        }

        /// <summary>
        /// Once the item is no longer on the scene, both prompts return null and both actions do
        /// nothing, so the leftover object stays inert.
        /// </summary>
        public string Prompt(GameManager gm) => Data.OnScene ? Law.EvidencePrompt(Data) : null;
        public void Interact(GameManager gm) { if (Data.OnScene) Law.CleanUp(Data); }
        public string DarkPrompt(GameManager gm) => Data.OnScene ? Law.EvidenceDarkPrompt(Data) : null;
        public void DarkInteract(GameManager gm) { if (Data.OnScene) Law.SearchBody(Data); }
    }
}

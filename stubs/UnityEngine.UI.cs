/*
 * Stand-in for the engine's UI parts (UnityEngine.UI and UnityEngine.EventSystems): images with
 * sprites, mesh effects and the vertex helper that a graphic hands to them. Nothing is drawn; the
 * host builds a VertexHelper from vertices and hands it to an effect's ModifyMesh.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Color32 color;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Enabled, on an object active in the scene.
        /// </summary>
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    public class Image : EventSystems.UIBehaviour
    {
        public Sprite sprite { get; set; }
    }

    public abstract class BaseMeshEffect : EventSystems.UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class VertexHelper
    {
        readonly List<UIVertex> vertices;

        public VertexHelper(IEnumerable<UIVertex> vertices)
        {
            this.vertices = new List<UIVertex>(vertices);
        }

        public int currentVertCount => vertices.Count;

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => vertices[i] = vertex;
    }
}

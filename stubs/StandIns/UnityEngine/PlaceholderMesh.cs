// Stand-in helper for imported skinned meshes: builds a one-vertex-per-bone placeholder mesh bound to a rig's current pose.
namespace UnityEngine
{
    internal static class PlaceholderMesh
    {
        // One vertex at each bone (in meshSpace's local space), fully weighted to that bone; a triangle over
        // every three consecutive vertices; bind poses from the bones' current pose.
        internal static Mesh Skinned(string name, Transform meshSpace, Transform[] bones)
        {
            int n = bones.Length;
            var vertices = new Vector3[n];
            var weights = new BoneWeight[n];
            var bindposes = new Matrix4x4[n];
            for (int i = 0; i < n; i++)
            {
                vertices[i] = meshSpace.InverseTransformPoint(bones[i].position);
                weights[i] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                bindposes[i] = bones[i].worldToLocalMatrix * meshSpace.localToWorldMatrix;
            }

            var triangles = new int[n >= 3 ? (n - 2) * 3 : 0];
            for (int t = 0; t + 2 < n; t++)
            {
                triangles[t * 3] = t;
                triangles[t * 3 + 1] = t + 1;
                triangles[t * 3 + 2] = t + 2;
            }

            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.boneWeights = weights;
            mesh.bindposes = bindposes;
            mesh.triangles = triangles;
            return mesh;
        }

        internal static SkinnedMeshRenderer AddSkinned(GameObject go, string meshName, Transform[] bones, Transform rootBone)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var mesh = Skinned(meshName, go.transform, bones);
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = rootBone;
            smr.localBounds = mesh.bounds;
            return smr;
        }
    }
}

// Stand-in for UnityEngine.AssetBundle: loads a plain-text placeholder bundle (blank art) instead of Unity's binary format.
//
// Placeholder bundle format (UTF-8 text):
//   One asset a line: `Type<whitespace>assetPath<whitespace>key=value ...`; fields are split on whitespace, so no
//   value contains spaces. '#' starts a comment, blank lines are ignored, a line ending in '\' continues on the next.
//   An asset is found by its full assetPath or by its name (assetPath without folder and extension), ignoring case.
//   Types and keys:
//     GameObject     a prefab; its root is named after the asset (prefab keys below)
//     Sprite         size=w,h        blank RGBA32 texture of that size and a sprite over all of it (default 4,4)
//     Texture2D      size=w,h        blank RGBA32 texture (default 4,4)
//     AudioClip      length=seconds
//     AnimationClip  length=seconds
//     Material       color=r,g,b[,a] (default white)
//     TMP_FontAsset  no keys
//   Prefab keys; every key may repeat and ';' separates several entries in one value. Path is '/'-separated from
//   the root ("." is the root itself); its first segment may instead name any node made earlier ("Hips/Spine").
//     nodes=Path[@px,py,pz[@rx,ry,rz]]   nodes (missing parents made at identity) with local position / Euler degrees
//     box=Path@cx,cy,cz@ex,ey,ez         MeshFilter + MeshRenderer; readable box mesh (8 corners, 12 triangles)
//                                        with that centre and extents
//     collider=Path@cx,cy,cz@sx,sy,sz    BoxCollider with that centre and size
//     skin=Path@MeshName@bone,bone,...   SkinnedMeshRenderer over the named nodes (PlaceholderMesh.Skinned); "*X" is
//                                        every node under X in hierarchy order; the first bone is the root bone
//     human=Path@Bone:Node,Bone,...      Animator with a human bone map (HumanBodyBones name : node name; a bare
//                                        Bone means the node of that name); more human= on that node extend the map
//     comp=Path@Full.Type.Name{f=v;f=v}  component of a type found in the loaded assemblies, fields (or properties)
//                                        set by reflection: float, int, bool, string, enum (name or number),
//                                        Vector3 "x,y,z", Quaternion "x,y,z" as Euler degrees; a type that is not
//                                        loaded is skipped with a Console warning
//   All nodes= of a prefab are made first; the other keys then run in line order. Malformed lines make
//   LoadFromFile log the line and return null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using TMPro;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<(string path, string name, Object asset)> _assets = new List<(string, string, Object)>();

        private AssetBundle()
        {
        }

        /// <summary>
        /// Every asset is built when the file is read, and LoadAsset only looks the built objects
        /// up. Loading the same file twice gives a second, independent bundle here; Unity refuses a
        /// bundle whose files are already loaded and returns null. A missing file gives null
        /// without a message, whereas Unity also logs an error.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
            int lineNo = 0;
            try
            {
                foreach (var (number, line) in LogicalLines(File.ReadAllLines(path)))
                {
                    lineNo = number;
                    var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 2) throw new FormatException("expected: Type assetPath key=value ...");
                    var asset = CreateAsset(fields[0], fields[1], Keys(fields));
                    bundle._assets.Add((fields[1], Path.GetFileNameWithoutExtension(fields[1]), asset));
                }
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"[AssetBundle] {path}:{lineNo}: {e.Message}");
                bundle.Unload(true);
                return null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            foreach (var (path, bare, asset) in _assets)
            {
                bool named = string.Equals(path, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bare, name, StringComparison.OrdinalIgnoreCase);
                if (named && type.IsInstanceOfType(asset) && asset != null) return asset;
            }
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (var entry in _assets)
                    if (entry.asset != null) DestroyImmediate(entry.asset);
            }
            _assets.Clear();
        }

        // ---- parsing ----

        private static IEnumerable<(int number, string text)> LogicalLines(string[] lines)
        {
            var pending = new StringBuilder();
            int start = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (pending.Length == 0) start = i + 1;
                bool continues = line.EndsWith("\\", StringComparison.Ordinal);
                if (continues) line = line.Substring(0, line.Length - 1);
                pending.Append(line).Append(' ');
                if (continues) continue;
                string text = pending.ToString().Trim();
                pending.Clear();
                if (text.Length > 0) yield return (start, text);
            }
            if (pending.ToString().Trim().Length > 0) yield return (start, pending.ToString().Trim());
        }

        private static List<(string key, string value)> Keys(string[] fields)
        {
            var keys = new List<(string, string)>();
            for (int i = 2; i < fields.Length; i++)
            {
                int eq = fields[i].IndexOf('=');
                if (eq <= 0) throw new FormatException($"expected key=value, got '{fields[i]}'");
                keys.Add((fields[i].Substring(0, eq), fields[i].Substring(eq + 1)));
            }
            return keys;
        }

        private static string Single(List<(string key, string value)> keys, string key, string fallback)
        {
            string found = fallback;
            foreach (var kv in keys)
            {
                if (kv.key == key) found = kv.value;
                else throw new FormatException($"unknown key '{kv.key}'");
            }
            return found;
        }

        private static Object CreateAsset(string type, string assetPath, List<(string key, string value)> keys)
        {
            string name = Path.GetFileNameWithoutExtension(assetPath);
            switch (type)
            {
                case "GameObject":
                    return BuildPrefab(name, keys);
                case "Texture2D":
                case "Sprite":
                {
                    var size = Floats(Single(keys, "size", "4,4"), 2);
                    var tex = new Texture2D((int)size[0], (int)size[1], TextureFormat.RGBA32, false) { name = name };
                    if (type == "Texture2D") return tex;
                    var sprite = Sprite.Create(tex, new Rect(0f, 0f, size[0], size[1]), new Vector2(0.5f, 0.5f));
                    sprite.name = name;
                    return sprite;
                }
                case "AudioClip":
                    return new AudioClip { name = name, length = Floats(Single(keys, "length", "1"), 1)[0] };
                case "AnimationClip":
                    return new AnimationClip { name = name, length = Floats(Single(keys, "length", "1"), 1)[0] };
                case "Material":
                {
                    var c = Floats(Single(keys, "color", "1,1,1,1"), -1);
                    if (c.Length != 3 && c.Length != 4) throw new FormatException("color needs r,g,b[,a]");
                    return new Material((Shader)null) { name = name, color = new Color(c[0], c[1], c[2], c.Length == 4 ? c[3] : 1f) };
                }
                case "TMP_FontAsset":
                {
                    if (keys.Count > 0) throw new FormatException("TMP_FontAsset takes no keys");
                    var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    font.name = name;
                    return font;
                }
                default:
                    throw new FormatException($"unknown asset type '{type}'");
            }
        }

        // ---- prefabs ----

        private sealed class PrefabBuild
        {
            public GameObject Root;
            public readonly Dictionary<string, Transform> ByName = new Dictionary<string, Transform>();
        }

        private static GameObject BuildPrefab(string name, List<(string key, string value)> keys)
        {
            var build = new PrefabBuild { Root = new GameObject(name) };
            build.ByName[name] = build.Root.transform;
            try
            {
                foreach (var (key, value) in keys)
                {
                    if (key != "nodes") continue;
                    foreach (var entry in Entries(value))
                    {
                        var parts = entry.Split('@');
                        var node = Resolve(build, parts[0], true);
                        if (parts.Length > 1) node.localPosition = Vec3(parts[1]);
                        if (parts.Length > 2) node.localRotation = Quaternion.Euler(Vec3(parts[2]));
                        if (parts.Length > 3) throw new FormatException($"node '{entry}': Path@pos@euler at most");
                    }
                }
                foreach (var (key, value) in keys)
                {
                    foreach (var entry in Entries(value))
                        AddToPrefab(build, key, entry);
                }
            }
            catch
            {
                DestroyImmediate(build.Root);
                throw;
            }
            return build.Root;
        }

        private static void AddToPrefab(PrefabBuild build, string key, string entry)
        {
            if (key == "nodes") return;
            int at = entry.IndexOf('@');
            if (at < 0) throw new FormatException($"{key}: expected Path@..., got '{entry}'");
            var node = Resolve(build, entry.Substring(0, at), false);
            string rest = entry.Substring(at + 1);
            switch (key)
            {
                case "box":
                {
                    var p = rest.Split('@');
                    if (p.Length != 2) throw new FormatException($"box: expected Path@centre@extents, got '{entry}'");
                    node.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(node.name, Vec3(p[0]), Vec3(p[1]));
                    node.gameObject.AddComponent<MeshRenderer>();
                    break;
                }
                case "collider":
                {
                    var p = rest.Split('@');
                    if (p.Length != 2) throw new FormatException($"collider: expected Path@centre@size, got '{entry}'");
                    var box = node.gameObject.AddComponent<BoxCollider>();
                    box.center = Vec3(p[0]);
                    box.size = Vec3(p[1]);
                    break;
                }
                case "skin":
                {
                    var p = rest.Split('@');
                    if (p.Length != 2) throw new FormatException($"skin: expected Path@MeshName@bones, got '{entry}'");
                    var bones = new List<Transform>();
                    foreach (var b in p[1].Split(','))
                    {
                        if (b.StartsWith("*", StringComparison.Ordinal)) AddDescendants(Named(build, b.Substring(1)), bones);
                        else bones.Add(Named(build, b));
                    }
                    if (bones.Count == 0) throw new FormatException($"skin: no bones in '{entry}'");
                    PlaceholderMesh.AddSkinned(node.gameObject, p[0], bones.ToArray(), bones[0]);
                    break;
                }
                case "human":
                {
                    var animator = node.gameObject.GetComponent<Animator>() ?? node.gameObject.AddComponent<Animator>();
                    foreach (var pair in rest.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var bn = pair.Split(':');
                        if (!Enum.TryParse(bn[0], out HumanBodyBones bone) || bone == HumanBodyBones.LastBone || bn.Length > 2)
                            throw new FormatException($"human: bad bone '{pair}'");
                        animator.SetHumanBone(bone, Named(build, bn.Length == 2 ? bn[1] : bn[0]));
                    }
                    break;
                }
                case "comp":
                    AddComponentByName(node.gameObject, rest);
                    break;
                default:
                    throw new FormatException($"unknown prefab key '{key}'");
            }
        }

        private static Transform Resolve(PrefabBuild build, string path, bool create)
        {
            if (path == ".") return build.Root.transform;
            var segments = path.Split('/');
            var at = build.Root.transform;
            int i = 0;
            if (Child(at, segments[0]) == null && build.ByName.TryGetValue(segments[0], out var named))
            {
                at = named;
                i = 1;
            }
            for (; i < segments.Length; i++)
            {
                var next = Child(at, segments[i]);
                if (next == null)
                {
                    if (!create || segments[i].Length == 0) throw new FormatException($"no node '{path}'");
                    next = new GameObject(segments[i]).transform;
                    next.SetParent(at, false);
                    if (!build.ByName.ContainsKey(segments[i])) build.ByName[segments[i]] = next;
                }
                at = next;
            }
            return at;
        }

        private static Transform Child(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                if (c.name == name) return c;
            }
            return null;
        }

        private static Transform Named(PrefabBuild build, string name) =>
            build.ByName.TryGetValue(name, out var t) ? t : throw new FormatException($"no node named '{name}'");

        private static void AddDescendants(Transform parent, List<Transform> into)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                into.Add(c);
                AddDescendants(c, into);
            }
        }

        private static Mesh BoxMesh(string name, Vector3 c, Vector3 e)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                v[i] = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x),
                                   c.y + ((i & 2) != 0 ? e.y : -e.y),
                                   c.z + ((i & 4) != 0 ? e.z : -e.z));
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = v;
            // Corner index bits: 1 = +x, 2 = +y, 4 = +z. Two triangles per face.
            mesh.triangles = new[]
            {
                0, 2, 3, 0, 3, 1, // -z
                4, 5, 7, 4, 7, 6, // +z
                0, 4, 6, 0, 6, 2, // -x
                1, 3, 7, 1, 7, 5, // +x
                0, 1, 5, 0, 5, 4, // -y
                2, 6, 7, 2, 7, 3, // +y
            };
            return mesh;
        }

        // "Full.Type.Name{field=v;field=v}" (braces optional).
        private static void AddComponentByName(GameObject go, string spec)
        {
            int brace = spec.IndexOf('{');
            string typeName = brace >= 0 ? spec.Substring(0, brace) : spec;
            if (brace >= 0 && !spec.EndsWith("}", StringComparison.Ordinal))
                throw new FormatException($"comp: missing '}}' in '{spec}'");
            Type type = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = asm.GetType(typeName, false);
                if (type != null) break;
            }
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                Console.WriteLine($"[AssetBundle] warning: component type '{typeName}' is not loaded; skipped on '{go.name}'.");
                return;
            }
            var comp = go.AddComponent(type);
            if (brace < 0) return;
            foreach (var assignment in spec.Substring(brace + 1, spec.Length - brace - 2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = assignment.IndexOf('=');
                if (eq <= 0) throw new FormatException($"comp: expected field=value, got '{assignment}'");
                SetMember(comp, assignment.Substring(0, eq), assignment.Substring(eq + 1));
            }
        }

        private static void SetMember(object target, string member, string text)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(member, flags);
                if (field != null)
                {
                    field.SetValue(target, ParseValue(text, field.FieldType));
                    return;
                }
                var prop = t.GetProperty(member, flags);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(target, ParseValue(text, prop.PropertyType));
                    return;
                }
            }
            throw new FormatException($"comp: {target.GetType().FullName} has no field '{member}'");
        }

        private static object ParseValue(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(float)) return Floats(text, 1)[0];
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out var value) ? value : throw new FormatException($"comp: '{text}' is not a {type.Name}");
            if (type == typeof(Vector3)) return Vec3(text);
            if (type == typeof(Quaternion)) return Quaternion.Euler(Vec3(text));
            throw new FormatException($"comp: values of type {type.Name} are not supported");
        }

        // Splits a value on ';' outside braces.
        private static IEnumerable<string> Entries(string value)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= value.Length; i++)
            {
                if (i < value.Length && value[i] == '{') depth++;
                else if (i < value.Length && value[i] == '}') depth--;
                else if (i == value.Length || (value[i] == ';' && depth == 0))
                {
                    if (i > start) yield return value.Substring(start, i - start);
                    start = i + 1;
                }
            }
        }

        private static Vector3 Vec3(string text)
        {
            var f = Floats(text, 3);
            return new Vector3(f[0], f[1], f[2]);
        }

        // count < 0: any number of values.
        private static float[] Floats(string text, int count)
        {
            var parts = text.Split(',');
            if (count >= 0 && parts.Length != count) throw new FormatException($"expected {count} numbers, got '{text}'");
            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    throw new FormatException($"not a number: '{parts[i]}' in '{text}'");
            }
            return values;
        }
    }
}

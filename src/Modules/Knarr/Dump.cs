/*
 * Builds one diagnostic log entry for a prefab and writes it through K.Log.LogInfo. Prefab starts
 * the entry with a header, then Walk prints the hierarchy depth-first, with Describe giving a
 * short text for each component. Next come the Ship and Rigidbody tuning values when those
 * components exist. Summary then adds triangle and draw counts per LOD tier, materials, the
 * collider mix, cloth, lights and particle systems. A single StringBuilder is passed through every
 * helper, so the log lines appear in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>Diagnostics: prefab topology dump.</summary>
    internal static class Dump
    {
        /// <summary>
        /// p must not be null, because p.name is read before any check; missing Ship or Rigidbody
        /// components only drop their lines.
        /// </summary>
        public static void Prefab(GameObject p)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[KnarrDump] ==== {p.name} ====");
            Walk(p.transform, 0, sb);
            var ship = p.GetComponent<Ship>();
            // The Unity bool conversion is false for a missing or destroyed component, so this
            // line appears only on ship prefabs.
            if (ship)
                sb.AppendLine($"[KnarrDump] Ship force={ship.m_force} forceDist={ship.m_forceDistance} damp={ship.m_damping}/{ship.m_dampingSideway}/{ship.m_dampingForward} ang={ship.m_angularDamping} sail={ship.m_sailForceFactor} sailOff={ship.m_sailForceOffset} rudder={ship.m_rudderSpeed} stearOff={ship.m_stearForceOffset} stear={ship.m_stearForce} stearVel={ship.m_stearVelForceFactor} back={ship.m_backwardForce} wlo={ship.m_waterLevelOffset} disable={ship.m_disableLevel} float={(ship.m_floatCollider ? ship.m_floatCollider.name + " size " + ship.m_floatCollider.size + " at " + ship.m_floatCollider.transform.position : "none")}");
            var rb = p.GetComponent<Rigidbody>();
            if (rb)
                sb.AppendLine($"[KnarrDump] Rigidbody mass={rb.mass} drag={rb.linearDamping} angDrag={rb.angularDamping} autoCOM={rb.automaticCenterOfMass} autoInertia={rb.automaticInertiaTensor} interpolation={rb.interpolation} collision={rb.collisionDetectionMode}");
            Summary(p, sb);
            K.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Adds the index count of every submesh divided by three; for example, submeshes of 36 and
        /// 12 indices give 12 + 4 = 16 triangles. A null mesh counts as 0, and the total is summed
        /// as a long before the cast back to int.
        /// </summary>
        static int Tris(Mesh m) { if (!m) return 0; long t = 0; for (int i = 0; i < m.subMeshCount; i++) t += m.GetIndexCount(i) / 3; return (int)t; }
        /// <summary>
        /// Skinned renderers use their shared mesh; any other renderer uses a MeshFilter on the
        /// same object, and gives 0 without one.
        /// </summary>
        static int Tris(Renderer r)
        {
            if (r is SkinnedMeshRenderer s) return Tris(s.sharedMesh);
            var mf = r.GetComponent<MeshFilter>();
            return mf ? Tris(mf.sharedMesh) : 0;
        }
        /// <summary>
        /// A particle renderer counts as one draw; any other renderer counts one per material slot
        /// and never less than 1, so three slots give 3 and an empty array gives 1.
        /// </summary>
        static int Draws(Renderer r) => r is ParticleSystemRenderer ? 1 : Mathf.Max(1, r.sharedMaterials.Length);

        /// <summary>Tris and draws per LOD tier of each group, all renderers with the tris
        /// outside any LOD group, materials, collider mix, cloth topology, lights, particles.</summary>
        static void Summary(GameObject p, StringBuilder sb)
        {
            // The true argument includes inactive children, so disabled LOD tiers and parts are
            // counted too.
            var renderers = p.GetComponentsInChildren<Renderer>(true);
            // Collects every renderer named by any LOD level, so the second pass can tell which
            // triangles lie outside all LOD groups.
            var inLod = new HashSet<Renderer>();
            foreach (var lod in p.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = lod.GetLODs();
                var perLod = new List<string>();
                for (int L = 0; L < levels.Length; L++)
                {
                    int t = 0, d = 0;
                    // A renderer listed in several tiers is counted in each of them; null entries
                    // are skipped but still counted in renderers= on the next line.
                    foreach (var r in levels[L].renderers)
                        if (r) { inLod.Add(r); t += Tris(r); d += Draws(r); }
                    perLod.Add($"LOD{L} h={levels[L].screenRelativeTransitionHeight:0.###} renderers={levels[L].renderers.Length} tris={t} draws={d}");
                }
                sb.AppendLine($"[KnarrDump] LODGroup '{lod.name}' fade={lod.fadeMode} crossfade={lod.animateCrossFading} size={lod.size:0.##} :: {string.Join(" | ", perLod)}");
            }
            // all sums the triangles of every tier together, not just the tier that is drawn,
            // while outside keeps only renderers outside every LOD group. pskip counts particle
            // renderers, which add nothing to the triangles, draws or materials.
            int all = 0, outside = 0, draws = 0, pskip = 0;
            var mats = new HashSet<Material>();
            foreach (var r in renderers)
            {
                if (r is ParticleSystemRenderer) { pskip++; continue; }
                int t = Tris(r);
                all += t; draws += Draws(r);
                if (!inLod.Contains(r)) outside += t;
                // The HashSet drops materials shared by several renderers, so each one is listed
                // once.
                foreach (var m in r.sharedMaterials) if (m) mats.Add(m);
            }
            sb.AppendLine($"[KnarrDump] SUMMARY {p.name}: renderers={renderers.Length} (particle {pskip}) tris all={all} outsideLOD={outside} draws(all LODs, no particles)={draws} materials={mats.Count} [{string.Join(", ", mats.Select(m => m.name + "/" + m.shader.name))}]");
            var cols = p.GetComponentsInChildren<Collider>(true);
            // Mesh colliders are split by their convex flag; triggers are counted across all
            // collider types. Each convex mesh collider that has a mesh also gets its own triangle
            // and vertex count.
            sb.AppendLine($"[KnarrDump] colliders: box={cols.Count(c => c is BoxCollider)} convex={cols.Count(c => c is MeshCollider mc && mc.convex)} mesh={cols.Count(c => c is MeshCollider mc && !mc.convex)} capsule={cols.Count(c => c is CapsuleCollider)} sphere={cols.Count(c => c is SphereCollider)} triggers={cols.Count(c => c.isTrigger)}" +
                string.Concat(cols.OfType<MeshCollider>().Where(mc => mc.convex && mc.sharedMesh).Select(mc => $" | convex '{mc.name}' tris={Tris(mc.sharedMesh)} verts={mc.sharedMesh.vertexCount}")));
            // Cloth is found by type name through reflection; if the module does not load,
            // Type.GetType returns null and the section is skipped.
            var clothType = Type.GetType("UnityEngine.Cloth, UnityEngine.ClothModule");
            if (clothType != null)
                foreach (var c in p.GetComponentsInChildren(clothType, true))
                {
                    var smr = c.GetComponent<SkinnedMeshRenderer>();
                    var mesh = smr ? smr.sharedMesh : null;
                    var extras = new List<string>();
                    // Each property is read by name: a missing name gives a null PropertyInfo and
                    // is skipped, while a getter that throws is passed to Diag.Quiet and the loop
                    // moves on.
                    foreach (var name in "stretchingStiffness bendingStiffness damping friction useGravity worldVelocityScale worldAccelerationScale externalAcceleration randomAcceleration clothSolverFrequency sleepThreshold useTethers selfCollisionDistance enabled".Split())
                    {
                        var pi = clothType.GetProperty(name);
                        if (pi != null) try { extras.Add(name + "=" + pi.GetValue(c)); } catch (Exception e) { Diag.Quiet("Builder:563", e); }
                    }
                    int pts = 0, fixedN = 0, caps = 0, spheres = 0;
                    // If the vertices array cannot be read, pts stays 0 and the output later falls
                    // back to the mesh vertex count.
                    try { pts = (clothType.GetProperty("vertices")?.GetValue(c) as Array)?.Length ?? 0; } catch (Exception e) { Diag.Quiet("Builder:565", e); }
                    try
                    {
                        var coef = clothType.GetProperty("coefficients")?.GetValue(c) as Array;
                        if (coef != null && coef.Length > 0)
                        {
                            // The maxDistance field is looked up on the first element's type; a
                            // point whose maxDistance is at most 0.0001 counts as fixed.
                            var f = coef.GetValue(0).GetType().GetField("maxDistance");
                            foreach (var x in coef) if (f != null && (float)f.GetValue(x) <= 0.0001f) fixedN++;
                        }
                    }
                    catch (Exception e) { Diag.Quiet("Builder:570", e); }
                    // Both counts sit in one try, so if reading the capsules throws, spheres stays
                    // 0.
                    try { caps = (clothType.GetProperty("capsuleColliders")?.GetValue(c) as Array)?.Length ?? 0; spheres = (clothType.GetProperty("sphereColliders")?.GetValue(c) as Array)?.Length ?? 0; }
                    catch (Exception e) { Diag.Quiet("Builder:571", e); }
                    sb.AppendLine($"[KnarrDump] Cloth '{c.name}' points={(pts > 0 ? pts : (mesh ? mesh.vertexCount : 0))} meshVerts={(mesh ? mesh.vertexCount : 0)} tris={Tris(mesh)} fixed={fixedN} capsules={caps} spheres={spheres} scale={c.transform.lossyScale} {string.Join(" ", extras)}");
                }
            foreach (var l in p.GetComponentsInChildren<Light>(true))
                sb.AppendLine($"[KnarrDump] Light '{l.name}' {l.type} range={l.range} intensity={l.intensity} shadows={l.shadows} cookie={(l.cookie ? l.cookie.name : "-")} mode={l.renderMode}");
            foreach (var ps in p.GetComponentsInChildren<ParticleSystem>(true))
                sb.AppendLine($"[KnarrDump] Particles '{ps.name}' max={ps.main.maxParticles} space={ps.main.simulationSpace} rate={ps.emission.rateOverTime.constant}");
        }

        /// <summary>
        /// Each level is indented two more spaces; iterating the transform visits inactive children
        /// too. Null entries (missing scripts) and the Transform itself are left out of the
        /// component list.
        /// </summary>
        static void Walk(Transform t, int depth, StringBuilder sb)
        {
            string pad = new string(' ', depth * 2);
            var comps = t.GetComponents<Component>().Where(c => c && !(c is Transform)).Select(c => Describe(c));
            sb.AppendLine($"[KnarrDump] {pad}{t.name} layer={LayerMask.LayerToName(t.gameObject.layer)} active={t.gameObject.activeSelf} pos={t.localPosition} rot={t.localEulerAngles} scale={t.localScale} :: {string.Join("; ", comps)}");
            foreach (Transform c in t) Walk(c, depth + 1, sb);
        }

        /// <summary>
        /// Arms are tested in order, so Renderer catches every renderer subclass, and any unlisted
        /// type, collider or not, falls back to its type name.
        /// </summary>
        static string Describe(Component c) => c switch
        {
            BoxCollider b => $"Box(trig={b.isTrigger},en={b.enabled},c={b.center},s={b.size})",
            MeshCollider m => $"MeshCol(trig={m.isTrigger},convex={m.convex},mesh={(m.sharedMesh ? m.sharedMesh.name : "-")},b={m.bounds.size})",
            CapsuleCollider cc => $"Capsule(r={cc.radius},h={cc.height})",
            SphereCollider sc => $"Sphere(trig={sc.isTrigger},r={sc.radius})",
            MeshFilter mf => $"MeshFilter({(mf.sharedMesh ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount + " readable=" + mf.sharedMesh.isReadable + " b=" + mf.sharedMesh.bounds.size : "-")})",
            Renderer r => $"{r.GetType().Name}(mats={string.Join(",", r.sharedMaterials.Where(x => x).Select(x => x.name + "/" + x.shader.name))})",
            LODGroup lg => $"LODGroup({lg.lodCount})",
            Container ct => $"Container({ct.m_width}x{ct.m_height},root={(ct.m_rootObjectOverride ? ct.m_rootObjectOverride.name : "-")})",
            EffectArea ea => $"EffectArea({ea.m_type})",
            _ => c.GetType().Name
        };
    }
}

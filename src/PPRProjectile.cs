/*
 * Reflects a blocked projectile or Aoe by spawning a new copy of its prefab above the blocker,
 * aimed along the blocker's look direction. It also provides a small append-only text reporter
 * used by diagnostics. The OnHit prefixes and postfixes of Projectile and Aoe hold the object
 * being processed in static fields only for the length of that call. While one is set, the
 * BlockAttack prefix snapshots the incoming damage, and TryReflect later combines the two. When
 * BlockAttack runs outside an OnHit call, both fields are null and TryReflect does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// PPR 진단용 파일 리포터.
    /// 플러그인 폴더의 "PPR-freeze-report.txt"에 진단 정보를 덧붙여 기록한다.
    /// 파일 쓰기 실패 시에는 경고 로그만 남기고 예외를 삼킨다.
    /// </summary>
    internal static class PPRFreezeReporter
    {
        /// <summary>
        /// Serialises appends so report blocks written from different threads do not interleave in
        /// the file.
        /// </summary>
        private static readonly object Lock = new object();
        private static string _reportPath;
        /// <summary>
        /// Resolved once, on first use, to the folder holding the plugin assembly. It falls back to
        /// the working directory when that folder is null.
        /// </summary>
        private static string ReportPath =>
            _reportPath ?? (_reportPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "PPR-freeze-report.txt"));

        public static void Append(string section, string body)
        {
            lock (Lock)
            {
                try
                {
                    // Each block is a header line with the section name, local time and plugin
                    // version, then the body, then a blank line separating it from the next block.
                    string block =
                        $"===== [{section}] {DateTime.Now:yyyy-MM-dd HH:mm:ss} (PPR v{Plugin.PluginVersion}) =====\n" +
                        body + "\n\n";
                    // AppendAllText creates the file when it is missing and opens and closes it on
                    // each call, so no handle stays open between reports.
                    File.AppendAllText(ReportPath, block);
                }
                catch (System.Exception e)
                {
                    // 파일 쓰기 자체가 막혀도 게임 부하로 이어지지 않도록 예외를 삼킨다.
                    Plugin.Log.LogWarning($"[PPR-REPORT] 진단 파일 기록 실패(무시): {e.Message}");
                }
            }
        }
    }

    // =========================================================
    //  패치: 투사체 반사 (Projectile Reflection) - 퍼펙트 패링 시
    // =========================================================
    [HarmonyPatch]
    public static class PPRProjectileReflectPatch
    {
        // 블록 직전에 캡처한 원래 투사체 데미지
        private static HitData.DamageTypes _originalDamage;

        // 현재 충돌 처리 중인 투사체/Aoe
        private static Projectile _currentProjectile = null;
        /// <summary>
        /// Non-null only between the Aoe OnHit prefix and postfix. TryReflect prefers the
        /// projectile field when both are set.
        /// </summary>
        private static Aoe _currentAoe = null;

        /// <summary>
        /// Field handles are looked up once. A field the game type lacks resolves to null, and the
        /// null-conditional writes below then skip it instead of throwing.
        /// </summary>
        private static readonly FieldInfo _fVel      = AccessTools.Field(typeof(Projectile), "m_vel");
        private static readonly FieldInfo _fOwner    = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo _fOrigHit  = AccessTools.Field(typeof(Projectile), "m_originalHitData");
        private static readonly FieldInfo _fDamage   = AccessTools.Field(typeof(Projectile), "m_damage");
        private static readonly FieldInfo _fBlock    = AccessTools.Field(typeof(Projectile), "m_blockable");
        private static readonly FieldInfo _fDodge    = AccessTools.Field(typeof(Projectile), "m_dodgeable");
        private static readonly FieldInfo _fForce    = AccessTools.Field(typeof(Projectile), "m_attackForce");
        private static readonly FieldInfo _fBackstab = AccessTools.Field(typeof(Projectile), "m_backstabBonus");
        private static readonly FieldInfo _fHealth   = AccessTools.Field(typeof(Projectile), "m_healthReturn");
        private static readonly FieldInfo _fSEHash   = AccessTools.Field(typeof(Projectile), "m_statusEffectHash");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        public static void OnHit_Prefix(Projectile __instance)
        {
            // Cleared again by the postfix once OnHit returns, so the field is set only while that
            // call is on the stack.
            _currentProjectile = __instance;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        public static void OnHit_Postfix()
        {
            _currentProjectile = null;
        }

        // Aoe도 블록 시 반사 대상. 인스턴스를 캡처해 TryReflect가 참조.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
        public static bool AoeOnHit_Prefix(Aoe __instance)
        {
            _currentAoe = __instance;
            // Returning true lets the original Aoe.OnHit run. The prefix only records the
            // instance.
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), "OnHit", new Type[] { typeof(Collider), typeof(Vector3) })]
        public static void AoeOnHit_Postfix()
        {
            _currentAoe = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        public static void BlockAttack_Prefix(HitData hit)
        {
            // Snapshots only while a Projectile or Aoe hit is in progress. A melee block leaves
            // the previous snapshot as it was.
            if (_currentProjectile != null || _currentAoe != null)
                _originalDamage = hit.m_damage.Clone();
        }

        public static void TryReflect(Humanoid blocker, HitData hit, Character attacker, bool isPerfect)
        {
            // The cast to Component lets the null-coalescing pick whichever source is set, taking
            // the projectile first.
            Component source = (Component)_currentProjectile ?? _currentAoe;
            if (source == null) return;
            if (attacker == null) return;

            try
            {
                // Spawned instances carry a "(Clone)" suffix, so it is stripped to look up the
                // registered prefab name. An unknown name or a null ZNetScene ends the reflection
                // with a warning.
                string prefabName = source.gameObject.name.Replace("(Clone)", "").Trim();
                GameObject srcPrefab = ZNetScene.instance?.GetPrefab(prefabName);
                if (srcPrefab == null)
                {
                    Plugin.Log.LogWarning($"[PPR] 투사체 반사: prefab 없음 ({prefabName})");
                    return;
                }

                // 현재 투사체 속도 계산
                float speed = 10f;
                // Speed keeps the incoming magnitude with a floor of 10: a projectile moving at 60
                // returns at 60, and one at 4 returns at 10. An Aoe without a Rigidbody uses 10.
                if (_currentProjectile != null && _fVel != null)
                {
                    speed = Mathf.Max(((Vector3)_fVel.GetValue(_currentProjectile)).magnitude, 10f);
                }
                else if (_currentAoe != null)
                {
                    Rigidbody rb = _currentAoe.GetComponent<Rigidbody>();
                    if (rb != null) speed = Mathf.Max(rb.linearVelocity.magnitude, 10f);
                }

                // 블로커 바라보는 방향
                Vector3 lookDir = blocker.GetLookDir();
                // A near-zero look direction would give LookRotation nothing to aim along, so the
                // transform's forward direction is used instead.
                if (lookDir.sqrMagnitude < 0.001f) lookDir = blocker.transform.forward;

                // 가슴 높이에서 스폰
                Vector3 spawnPos = blocker.transform.position + Vector3.up * 1.5f;
                GameObject ghost = UnityEngine.Object.Instantiate(srcPrefab, spawnPos,
                    Quaternion.LookRotation(lookDir));

                // 퍼펙트/일반 각각 설정된 배율로 반사 투사체 데미지 계산
                float mult = isPerfect ? PPRConfig.ProjectileReflectDamageMult.Value : PPRConfig.NormalParryReflectDamageMult.Value;
                // The reflected hit starts from the pre-block snapshot, not the blocked hit, and
                // is scaled by the perfect or normal multiplier; for example, 20 damage at 3.0
                // gives 60. Only push force and tool tier are taken from the blocked hit, and the
                // blocker is set as attacker.
                HitData reflectHit = new HitData();
                reflectHit.m_damage     = _originalDamage.Clone();
                reflectHit.m_damage.Modify(mult);
                reflectHit.m_pushForce  = hit.m_pushForce;
                reflectHit.m_toolTier   = hit.m_toolTier;
                reflectHit.m_ranged     = true;
                reflectHit.SetAttacker(blocker);

                // Projectile 컴포넌트가 있으면 필드를 직접 설정하고,
                // 없으면 IProjectile(자신 또는 하위 오브젝트)로 Setup을 시도.
                Projectile ghostProj = ghost.GetComponent<Projectile>();
                // Prefabs with a Projectile component get their private fields written directly.
                // Others fall back to IProjectile.Setup on the object or a child, and a prefab
                // with neither is destroyed through ZNetScene.
                if (ghostProj != null)
                {
                    SetupProjectileReflection(ghostProj, blocker, lookDir * speed, reflectHit);
                }
                else
                {
                    IProjectile ghostIProj = ghost.GetComponent<IProjectile>() ?? ghost.GetComponentInChildren<IProjectile>();
                    if (ghostIProj == null)
                    {
                        ZNetScene.instance?.Destroy(ghost);
                        return;
                    }
                    // Launches with the blocker as owner and lookDir times speed as velocity.
                    ghostIProj.Setup(blocker, lookDir * speed, -1f, reflectHit, null, null);
                }

                string judge = isPerfect ? "퍼펙트" : "일반";
                Plugin.Log.LogInfo($"[PPR] {judge} 투사체 반사: {prefabName} " +
                          $"(speed={speed:F1}, dmg={reflectHit.m_damage.GetTotalDamage():F1}x{mult})");
            }
            catch (Exception e)
            {
                // Logs the whole exception, including its stack trace.
                Plugin.Log.LogError($"[PPR] 투사체 반사 오류: {e}");
            }
        }

        /// <summary>
        /// Writes the reflected hit into the spawned projectile's private fields, together with its
        /// owner and velocity. Each write is skipped when its field handle did not resolve.
        /// </summary>
        private static void SetupProjectileReflection(Projectile proj, Character owner, Vector3 vel, HitData hitData)
        {
            _fOwner?.SetValue(proj, owner);
            _fVel?.SetValue(proj, vel);
            _fOrigHit?.SetValue(proj, hitData);
            // m_damage gets the same DamageTypes value as the hit data placed in m_originalHitData
            // just above.
            _fDamage?.SetValue(proj, hitData.m_damage);
            _fBlock?.SetValue(proj, hitData.m_blockable);
            _fDodge?.SetValue(proj, hitData.m_dodgeable);
            _fForce?.SetValue(proj, hitData.m_pushForce);
            _fBackstab?.SetValue(proj, hitData.m_backstabBonus);
            _fHealth?.SetValue(proj, hitData.m_healthReturn);
            _fSEHash?.SetValue(proj, hitData.m_statusEffectHash);
        }
    }
}

/*
 * Reduces damage reaching the local player through Character.ApplyDamage while PPRState reports
 * the parry window active. It does this by rescaling the HitData in a prefix before the game
 * applies it. Both the master switch and the reduction switch must be on, and errors are logged
 * without stopping the hit.
 */
using HarmonyLib;

namespace PPR
{
    // =========================================================
    //  패치: Character.ApplyDamage - 카운터 윈도우 데미지 감소
    // =========================================================
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class PPRDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!PPRConfig.Enable.Value || !PPRConfig.DamageReductionEnabled.Value) return;

                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;

                // 패링 윈도우가 활성일 때만 받는 데미지를 감소시킨다.
                if (PPRState.IsParryWindowActive(player) && hit != null)
                {
                    float before = hit.m_damage.GetTotalDamage();
                    // Example: 50 percent gives mult 0.5, so a 40-damage hit becomes 20. At 0
                    // percent the hit is unchanged.
                    float mult = 1f - PPRConfig.DamageReductionPercent.Value / 100f;
                    hit.m_damage.Modify(mult);
                    float after = hit.m_damage.GetTotalDamage();
                    Plugin.Log.LogInfo($"[PPR] 데미지 감소 적용 (카운터윈도우, 퍼펙트패링) - 배율={mult:F2}x({PPRConfig.DamageReductionPercent.Value}%), 적용전={before:F1} → 적용후={after:F1}");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[PPR] DamagePatch 오류: {e.Message}");
            }
        }
    }
}

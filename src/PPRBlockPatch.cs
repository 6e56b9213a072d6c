/*
 * Runs after the game's block handling and judges successful blocks by the local player, using the
 * timer read from the private m_blockTimer field. Each block is sorted into perfect parry, normal
 * parry or plain guard. A perfect parry with an eligible melee weapon hands the player to PPRState
 * for activation and a head effect. Ranged hits are then reflected through
 * PPRProjectileReflectPatch.TryReflect, which depends on the projectile or Aoe captured and the
 * damage snapshotted earlier in the same BlockAttack call. Exceptions inside the body are logged,
 * so the postfix itself does not throw.
 */
using HarmonyLib;

namespace PPR
{
    // =========================================================
    //  패치: Humanoid.BlockAttack - 퍼펙트 패링 성공 상태 진입
    // =========================================================
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    public static class PPRBlockPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, float ___m_blockTimer)
        {
            try
            {
                if (!__result) return; // 방어 실패 시 아무것도 하지 않음

                Player player = __instance as Player;
                // Blocks by other players or by non-player humanoids return here, so only the
                // local player's blocks are judged.
                if (player == null || player != Player.m_localPlayer) return;

                float timer = ___m_blockTimer;

                // 퍼펙트 패링 조건:
                // 블록 타이머가 0 이상이고 설정된 패링 윈도우 미만,
                // 타임드 블록 보너스가 1.0 초과인 방어구, 스태미나 보유, 스태거 중이 아님
                bool isTimingInWindow = timer >= 0f;
                ItemDrop.ItemData blocker = PPRAccess.GetCurrentBlocker(player);
                bool hasPerfectBlockCapability = blocker != null && blocker.m_shared.m_timedBlockBonus > 1.0f;
                bool isStaminaSufficient = PPRAccess.HaveStamina(player, 0f);
                bool notStaggered = !PPRAccess.IsStaggering(player);
                // Example: with ParryWindow 0.1, a timer of 0.08 is perfect if the blocker's timed
                // block bonus is 1.5, the player has stamina and is not staggering. A timer of
                // 0.15 fails the window and can at most be a normal parry.
                bool isPerfect = PPRConfig.Enable.Value && isTimingInWindow && timer < PPRConfig.ParryWindow.Value && hasPerfectBlockCapability && isStaminaSufficient && notStaggered;

                // 진단 로그: "가드" vs "패링" 구분
                bool isNormalParry = timer < 0.25f;
                // The label only feeds the diagnostic log line. The ranged branch below repeats
                // the 0.25 check itself.
                string judgement = isPerfect ? "퍼펙트" : (isTimingInWindow && isNormalParry) ? "일반" : "가드";
                Plugin.Log.LogInfo($"[PPR-DIAG] raw blockTimer={timer:F3}s, perfectThreshold={PPRConfig.ParryWindow.Value:F2}s, normalThreshold=0.25s, 판정={judgement} (hasPerfectBlockCapability={hasPerfectBlockCapability}, ranged={hit.m_ranged})");

                if (isPerfect)
                {
                    // 착용 무기 유형 확인 (카운터 가능 여부)
                    ItemDrop.ItemData currentWeapon = PPRAccess.GetCurrentWeapon(player);
                    bool hasCounterEligibleWeapon = false;
                    string weaponDiag = "무기 없음";
                    if (currentWeapon != null)
                    {
                        var itemType = currentWeapon.m_shared.m_itemType;
                        // Only one-handed and two-handed weapon types that also have a secondary
                        // attack open the counter window. Any other weapon still gets the
                        // perfect-parry log and reflection, but no activation or effect.
                        bool isEligible = itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                        bool hasSecondaryAttack = PPRAccess.HaveSecondaryAttack(currentWeapon);
                        if (isEligible && hasSecondaryAttack)
                        {
                            PPRState.ActivateParry(player);
                            PPRState.SpawnParryVFX(player);
                            hasCounterEligibleWeapon = true;
                        }
                        else
                        {
                            weaponDiag = $"itemType={itemType}(eligible={isEligible}), hasSecondaryAttack={hasSecondaryAttack}";
                        }
                    }

                    Plugin.Log.LogInfo($"[PPR] 퍼펙트 패링 (blockTimer={timer:F3}s, 카운터윈도우={(hasCounterEligibleWeapon ? "활성(데미지감소 가능)" : "비활성(" + weaponDiag + ")")})");

                    // 퍼펙트 패링 - 원거리 무기 반사
                    if (hit.m_ranged && PPRConfig.ProjectileReflect.Value)
                        PPRProjectileReflectPatch.TryReflect(__instance, hit, attacker, isPerfect: true);

                    // 스태거는 기존대로 발생 - 수정하지 않음
                }
                else if (isTimingInWindow && hit.m_ranged)
                {
                    // 일반 패링 판정: 바닐라 타임드 블록 윈도우(0.25s) 이내
                    if (timer < 0.25f && PPRConfig.NormalParryReflect.Value)
                    {
                        // Reached by any non-perfect ranged block with a timer from 0 up to 0.25.
                        // This includes timers inside the perfect window when another perfect
                        // condition failed. The normal multiplier is used.
                        Plugin.Log.LogInfo($"[PPR] 패링 성공(반사) (blockTimer={timer:F3}s)");
                        PPRProjectileReflectPatch.TryReflect(__instance, hit, attacker, isPerfect: false);
                    }
                    else
                    {
                        // Ranged hits at 0.25 or later, or with normal reflection switched off,
                        // are only guarded. Non-ranged, non-perfect blocks never enter this
                        // branch.
                        Plugin.Log.LogInfo($"[PPR] 가드만(반사 없음) (blockTimer={timer:F3}s)");
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only the message is logged, not the stack trace.
                Plugin.Log.LogError($"[PPR] BlockPatch 오류: {e.Message}");
            }
        }

    }
}

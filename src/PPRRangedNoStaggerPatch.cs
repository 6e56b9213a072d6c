/*
 * Keeps ranged attackers from being staggered when their hit is blocked. A BlockAttack prefix
 * clears the attacker's m_staggerWhenBlocked flag, and the matching postfix restores the saved
 * value. A hit counts as ranged when its HitData says so or the attacker holds a bow or tool. Only
 * one attacker and one saved value are held at a time, so each prefix must be followed by its own
 * postfix.
 */
using HarmonyLib;

namespace PPR
{
    // =========================================================
    //  패치: 원거리 블로킹 시 공격자 Stagger 방지
    // =========================================================
    [HarmonyPatch]
    public static class PPRRangedNoStaggerPatch
    {
        private static Character _patchedAttacker;
        private static bool _savedStaggerWhenBlocked;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        public static void BlockAttack_Prefix(HitData hit, Character attacker)
        {
            // Cleared first, so a postfix that follows a skipped prefix finds nothing to restore
            // from an earlier block.
            _patchedAttacker = null;
            if (!PPRConfig.RangedNoStagger.Value) return;
            if (attacker == null) return;

            // 원거리 판단 강화: hit.m_ranged || 공격자가 원거리 무기 착용
            bool isRangedHit = hit != null && hit.m_ranged;
            bool isRangedWeapon = IsRangedWeaponEquipped(attacker);

            if (isRangedHit || isRangedWeapon)
            {
                // The attacker and its original flag are saved before clearing it, so the postfix
                // puts back true or false exactly as it was.
                _patchedAttacker = attacker;
                _savedStaggerWhenBlocked = attacker.m_staggerWhenBlocked;
                attacker.m_staggerWhenBlocked = false;
                Plugin.Log.LogInfo($"[PPR] 원거리 BlockAttack: m_staggerWhenBlocked=false (rangedHit={isRangedHit}, rangedWeapon={isRangedWeapon}, attacker={attacker.name})");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        public static void BlockAttack_Postfix()
        {
            // BlockAttack이 끝난 뒤 원래 값으로 복구
            if (_patchedAttacker != null)
            {
                _patchedAttacker.m_staggerWhenBlocked = _savedStaggerWhenBlocked;
                _patchedAttacker = null;
            }
        }

        /// <summary>
        /// 공격자가 원거리 무기를 장착하고 있는지 확인
        /// </summary>
        private static bool IsRangedWeaponEquipped(Character c)
        {
            try
            {
                if (c == null) return false;
                // Humanoid로 캐스팅하여 GetCurrentWeapon() 호출
                Humanoid humanoid = c as Humanoid;
                if (humanoid == null) return false;

                var weapon = humanoid.GetCurrentWeapon();
                if (weapon == null) return false;

                var itemType = weapon.m_shared.m_itemType;
                // Bow and Tool both count as ranged. Any other item type, a non-Humanoid attacker,
                // no weapon or an exception gives false.
                return itemType == ItemDrop.ItemData.ItemType.Bow ||
                       itemType == ItemDrop.ItemData.ItemType.Tool;
            }
            catch { return false; }
        }
    }
}

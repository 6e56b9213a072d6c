/*
 * Wraps non-public game methods on Humanoid, Character and ItemData as static calls. Each call
 * resolves the method by name through Harmony's Traverse and returns the result with its type. The
 * block patch and the speed callback read weapon, blocker, stamina, stagger and attack state
 * through these wrappers.
 */
using HarmonyLib;

namespace PPR
{
    /// <summary>
    /// Humanoid/Character의 protected/private 메서드를 Traverse로 호출하기 위한 헬퍼 클래스.
    /// </summary>
    internal static class PPRAccess
    {
        public static ItemDrop.ItemData GetCurrentWeapon(Humanoid h) =>
            Traverse.Create(h).Method("GetCurrentWeapon").GetValue<ItemDrop.ItemData>();

        public static ItemDrop.ItemData GetCurrentBlocker(Humanoid h) =>
            Traverse.Create(h).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();

        public static bool HaveSecondaryAttack(ItemDrop.ItemData item) =>
            Traverse.Create(item).Method("HaveSecondaryAttack").GetValue<bool>();

        /// <summary>
        /// The explicit float parameter-type array picks the HaveStamina overload that takes a
        /// single float, matching it by signature.
        /// </summary>
        public static bool HaveStamina(Character c, float amount) =>
            Traverse.Create(c).Method("HaveStamina", new System.Type[] { typeof(float) }, new object[] { amount }).GetValue<bool>();

        public static bool IsStaggering(Character c) =>
            Traverse.Create(c).Method("IsStaggering").GetValue<bool>();

        public static bool InAttack(Character c) =>
            Traverse.Create(c).Method("InAttack").GetValue<bool>();

        public static bool CanMove(Character c) =>
            Traverse.Create(c).Method("CanMove").GetValue<bool>();
    }
}

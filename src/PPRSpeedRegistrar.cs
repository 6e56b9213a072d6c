/*
 * Registers a speed callback with AnimationSpeedManager after Game.Awake. A flag stops later
 * Game.Awake calls from adding it twice. The callback multiplies the speed it is given by
 * CounterSpeedMultiplier only for a player that PPRState reports in the counter speed window and
 * who is attacking. Otherwise, or on any error, it returns the speed unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// AnimationSpeedManager에 콜백을 등록해 카운터 공격 중 애니메이션 속도를 높인다.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Awake")]
    public static class PPRSpeedRegistrar
    {
        private static bool _registered;

        [HarmonyPostfix]
        public static void Postfix()
        {
            if (_registered) return;
            _registered = true;
            AnimationSpeedManager.Add(SpeedCallback, 400);
            Plugin.Log.LogInfo("[PPR] AnimationSpeedManager 콜백 등록 완료.");
        }

        private static double SpeedCallback(Character character, double speed)
        {
            try
            {
                if (!PPRConfig.Enable.Value) return speed;
                Player player = character as Player;
                if (player == null) return speed;
                // 카운터 속도 윈도우가 활성일 때만 배율 적용
                if (!PPRState.IsCounterSpeedActive(player)) return speed;
                // 공격 중일 때만 배율 적용
                if (!PPRAccess.InAttack(player)) return speed;
                // Example: an incoming speed of 1.0 with multiplier 2.0 returns 2.0.
                return speed * PPRConfig.CounterSpeedMultiplier.Value;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[PPR] SpeedCallback 오류: {e.Message}");
                return speed;
            }
        }
    }
}

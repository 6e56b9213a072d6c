/*
 * Lets the local player follow a parry with a counter that uses the secondary attack button, and
 * shows an optional recolored effect while the counter window is open. A parry opens a per-player
 * countdown, and the Player.Update postfix decrements it every frame. A secondary attack started
 * while the countdown is open spends it and marks counter speed active around the game's
 * StartAttack. Counter speed lasts until the player's attack state goes from attacking to idle.
 * The effect is cloned from a named prefab one frame later, stripped of network and damage
 * components, and parented to the player. It is removed when the window is spent or runs out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class PPRStartAttackPatch
    {
        /// <summary>
        /// Looked up once by reflection. Each use below checks it for null, so a missing field only
        /// skips the timer save and restore and does not throw.
        /// </summary>
        private static readonly FieldInfo _timeSinceLastAttackField =
            AccessTools.Field(typeof(Humanoid), "m_timeSinceLastAttack");
        private static readonly FieldInfo _currentAttackIsSecondaryField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        /// <summary>
        /// This flag carries the decision from Prefix to Postfix of the same call. Because it is
        /// static, it assumes StartAttack calls do not interleave.
        /// </summary>
        private static bool _counterHandled = false;
        private static float _savedTimeSinceLastAttack = 0f;

        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // Cleared first so that a flag left by an earlier call, for example one that threw,
            // cannot make this call's Postfix act.
            _counterHandled = false;
            try
            {
                // Only the secondary attack of the local player can trigger a counter. The prefix
                // returns void, so the game's StartAttack always runs whatever happens here.
                if (!PPRConfig.Enable.Value || !secondaryAttack) return;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;

                // The window has to be checked before the weapon. With no open window the attack
                // goes through as a normal secondary attack and nothing is spent.
                if (!PPRState.IsParryWindowActive(player)) return;

                ItemDrop.ItemData weapon = PPRAccess.GetCurrentWeapon(__instance);
                // A counter attempt without a usable secondary attack still spends the window and
                // removes the effect, so a second press in the same window does nothing special.
                if (weapon == null || !PPRAccess.HaveSecondaryAttack(weapon))
                {
                    Plugin.Log.LogWarning("[PPR] 카운터 실패 - 현재 무기에 특수 공격 없음");
                    PPRState.ConsumeParry(player);
                    return;
                }

                // The attack timer is captured before the game's StartAttack can change it, so
                // that Postfix can write this value back.
                _savedTimeSinceLastAttack = _timeSinceLastAttackField != null
                    ? (float)_timeSinceLastAttackField.GetValue(__instance)
                    : 0f;

                _counterHandled = true;
                PPRState.ConsumeParry(player);
                PPRState.ActivateCounterSpeed(player);
                Plugin.Log.LogInfo($"[PPR] 카운터 발동! InAttack={PPRAccess.InAttack(__instance)}, CanMove={PPRAccess.CanMove(__instance)}");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[PPR] StartAttackPatch 오류: {e.Message}"); }
        }

        /// <summary>
        /// Runs after the game's StartAttack. Here __result tells whether the game actually started
        /// the attack.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // The flag is reset before any other work, so one counter is handled at most once even
            // if this body throws.
            if (!_counterHandled) return;
            _counterHandled = false;
            try
            {
                // When the game refuses the attack, for example for lack of stamina, no counter
                // swing follows: its speed is dropped, and the window stays spent as for any
                // failed counter.
                if (!__result) { PPRState.DeactivateCounterSpeed((Player)__instance); return; }
                // This undoes whatever StartAttack did to the timer, leaving it at the value it
                // had before the call.
                _timeSinceLastAttackField?.SetValue(__instance, _savedTimeSinceLastAttack);
                // After a successful counter, the attack is recorded as not secondary, even though
                // it was started with the secondary button.
                _currentAttackIsSecondaryField?.SetValue(__instance, false);
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[PPR] StartAttackPatch Postfix 오류: {e.Message}"); }
        }
    }

    /// <summary>
    /// Holds all per-player parry state in static collections keyed by Player. Entries leave these
    /// collections only through the methods below.
    /// </summary>
    public static class PPRState
    {
        /// <summary>
        /// Seconds left in each player's counter window. A value of 0 means the window is spent or
        /// has expired, and the entry itself is kept.
        /// </summary>
        private static readonly Dictionary<Player, float> _counterWindow = new Dictionary<Player, float>();
        private static readonly HashSet<Player> _speedActive = new HashSet<Player>();
        /// <summary>
        /// The attack state seen on the previous tick. Counter speed ends when this changes from
        /// true to false.
        /// </summary>
        private static readonly Dictionary<Player, bool> _prevInAttack = new Dictionary<Player, bool>();
        private static readonly Dictionary<Player, GameObject> _parryVFX = new Dictionary<Player, GameObject>();
        /// <summary>
        /// Deferred spawns that have not finished yet, kept so that DestroyParryVFX can stop them
        /// before they attach an effect.
        /// </summary>
        private static readonly Dictionary<Player, Coroutine> _pendingVfxSpawn = new Dictionary<Player, Coroutine>();

        /// <summary>
        /// Each call restarts the window at the full configured length. It does not add to any time
        /// that is left.
        /// </summary>
        public static void ActivateParry(Player player)
        {
            _counterWindow[player] = PPRConfig.CounterWindow.Value;
            Plugin.Log.LogInfo("[PPR] 퍼펙트 패링 성공!");
        }

        /// <summary>
        /// A player with no entry counts as having no active window.
        /// </summary>
        public static bool IsParryWindowActive(Player player)
        {
            return _counterWindow.TryGetValue(player, out float remaining) && remaining > 0f;
        }

        /// <summary>
        /// The entry is set to 0 rather than removed, so IsParryWindowActive returns false and Tick
        /// skips it from then on.
        /// </summary>
        public static void ConsumeParry(Player player)
        {
            _counterWindow[player] = 0f;
            DestroyParryVFX(player);
        }

        /// <summary>
        /// Decrements the window by the frame time and clamps it at 0. For example, a window of 0.5
        /// with dt 0.2 gives 0.3, then 0.1, then 0. The effect is destroyed on that third tick and
        /// only then, because later ticks return early.
        /// </summary>
        public static void Tick(Player player, float dt)
        {
            if (!_counterWindow.TryGetValue(player, out float remaining) || remaining <= 0f) return;
            float next = Mathf.Max(0f, remaining - dt);
            _counterWindow[player] = next;
            if (next <= 0f) DestroyParryVFX(player);
        }

        /// <summary>
        /// The previous attack state is seeded with false. The counter swing first has to be seen
        /// as attacking before a drop to idle can end the speed.
        /// </summary>
        public static void ActivateCounterSpeed(Player player)
        {
            _speedActive.Add(player);
            _prevInAttack[player] = false;
        }

        public static bool IsCounterSpeedActive(Player player)
        {
            return _speedActive.Contains(player);
        }

        /// <summary>
        /// With in-attack readings of false, true, true, false on successive ticks, the speed ends
        /// on the fourth tick. Players without speed have their stale previous state dropped.
        /// </summary>
        public static void TickCounterSpeed(Player player, bool isInAttack)
        {
            if (!_speedActive.Contains(player))
            {
                _prevInAttack.Remove(player);
                return;
            }
            if (_prevInAttack.TryGetValue(player, out bool prev) && prev && !isInAttack)
                DeactivateCounterSpeed(player);
            else
                _prevInAttack[player] = isInAttack;
        }

        /// <summary>
        /// Also called from the StartAttack postfix when the game refuses the counter swing, so the
        /// speed never waits for an attack that will not come.
        /// </summary>
        public static void DeactivateCounterSpeed(Player player)
        {
            _speedActive.Remove(player);
            _prevInAttack.Remove(player);
            Plugin.Log.LogInfo("[PPR] 카운터 속도 해제");
        }

        /// <summary>
        /// Any existing or pending effect is cleared first, so each player has at most one effect
        /// attached or on its way.
        /// </summary>
        public static void SpawnParryVFX(Player player)
        {
            DestroyParryVFX(player);
            if (!PPRConfig.VFXEnabled.Value) return;
            string prefabName = PPRConfig.VFXPrefab.Value;
            if (string.IsNullOrEmpty(prefabName)) return;

            Vector3 offset = new Vector3(
                PPRConfig.VFXOffsetX.Value,
                PPRConfig.VFXOffsetY.Value,
                PPRConfig.VFXOffsetZ.Value);
            // The world position at the moment of the request is used only for the clone's
            // starting place. The callback re-anchors the effect to the player.
            Vector3 pos = player.transform.position + offset;

            // The spawn runs on the next frame. The callback then receives the inactive clone, or
            // null when no prefab could be cloned.
            Coroutine spawn = PPRVFXHelper.SpawnLocalVFXDeferred(
                Plugin.Instance, prefabName, pos, Quaternion.identity, vfxObj =>
                {
                    // Removed as soon as the callback runs, so a later DestroyParryVFX does not
                    // stop a coroutine that has already finished.
                    _pendingVfxSpawn.Remove(player);
                    if (vfxObj == null) return;
                    // This uses Unity's overloaded equality, which also treats a Player destroyed
                    // during the wait as null.
                    if (player == null)
                    {
                        // 스폰 대기 중 Player 파괴 — 부모에 붙이지 못한 VFX 정리
                        Object.Destroy(vfxObj);
                        return;
                    }
                    // With worldPositionStays false, the old world position would become the local
                    // position, so the next line resets it to the configured offset.
                    vfxObj.transform.SetParent(player.transform, false);
                    vfxObj.transform.localPosition = offset;
                    ApplyVFXColor(vfxObj);
                    // The clone arrives inactive, so its components first start here, after the
                    // color has been applied.
                    vfxObj.SetActive(true);
                    _parryVFX[player] = vfxObj;
                    Plugin.Log.LogInfo($"[PPR] VFX 스폰: {prefabName}");
                });
            // The returned coroutine is null when no host is available and the spawn ran at once.
            // In that case nothing is recorded as pending.
            if (spawn != null) _pendingVfxSpawn[player] = spawn;
        }

        private static void ApplyVFXColor(GameObject vfxObj)
        {
            if (!PPRConfig.VFXColorEnabled.Value) return;
            // The built-in hex value is used only when the configured value is null. A bare value
            // such as 4DB8FF gets a leading # on the next line before parsing.
            string hex = PPRConfig.VFXColorHex.Value?.Trim() ?? "#4DB8FF";
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (!ColorUtility.TryParseHtmlString(hex, out Color c))
            {
                Plugin.Log.LogWarning($"[PPR] VFX 색상 파싱 실패: {hex}");
                return;
            }

            // 색만 바꾸고 알파는 보존한다
            foreach (ParticleSystem ps in vfxObj.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only the single start color is read and replaced. The alpha of the start color
                // is kept and the RGB becomes the configured color.
                ParticleSystem.MainModule main = ps.main;
                Color sc = main.startColor.color;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, sc.a));

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // Builds a new gradient that keeps each key time but takes the configured
                    // color. When the existing gradient is null, two keys at times 0 and 1 are
                    // used instead.
                    Gradient g = col.color.gradient;
                    Gradient ng = new Gradient();
                    GradientColorKey[] colorKeys = new GradientColorKey[g != null ? g.colorKeys.Length : 2];
                    if (g != null && g.colorKeys.Length > 0)
                        for (int k = 0; k < g.colorKeys.Length; k++) colorKeys[k] = new GradientColorKey(c, g.colorKeys[k].time);
                    else
                    { colorKeys[0] = new GradientColorKey(c, 0f); colorKeys[1] = new GradientColorKey(c, 1f); }
                    // The existing alpha keys are reused when present. Otherwise the alpha fades
                    // from 1 at the start to 0 at the end.
                    GradientAlphaKey[] alphaKeys = g != null && g.alphaKeys.Length > 0
                        ? g.alphaKeys
                        : new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
                    ng.SetKeys(colorKeys, alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(ng);
                }
            }

            foreach (Light l in vfxObj.GetComponentsInChildren<Light>(true))
                l.color = c;

            foreach (Renderer rend in vfxObj.GetComponentsInChildren<Renderer>(true))
            {
                // Reading renderer.materials gives this renderer its own material instances, so
                // these edits affect only the clone.
                foreach (Material mat in rend.materials)
                {
                    if (mat.HasProperty("_Color"))
                        mat.color = new Color(c.r, c.g, c.b, mat.color.a);
                    if (mat.HasProperty("_TintColor"))
                        mat.SetColor("_TintColor", new Color(c.r, c.g, c.b, mat.GetColor("_TintColor").a));
                    // Emission is set to twice the color and does not keep the original emission.
                    if (mat.HasProperty("_EmissionColor"))
                        mat.SetColor("_EmissionColor", c * 2f);
                }
            }

            Plugin.Log.LogInfo($"[PPR] VFX 색상 적용: {hex}");
        }

        /// <summary>
        /// Clears both the pending spawn and an attached effect. It is safe to call when the player
        /// has neither, and Tick and ConsumeParry rely on that.
        /// </summary>
        public static void DestroyParryVFX(Player player)
        {
            // '스폰 대기 중' VFX 도 취소
            if (_pendingVfxSpawn.TryGetValue(player, out Coroutine pending) && pending != null && Plugin.Instance != null)
                Plugin.Instance.StopCoroutine(pending);
            // The entry is removed even when StopCoroutine could not be called because no plugin
            // instance exists.
            _pendingVfxSpawn.Remove(player);

            if (_parryVFX.TryGetValue(player, out GameObject existing) && existing != null)
                Object.Destroy(existing);
            _parryVFX.Remove(player);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class PPRTickPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            try
            {
                // Windows and counter speed advance only for the local player, which matches the
                // checks in the attack and block patches.
                if (__instance != Player.m_localPlayer) return;
                PPRState.Tick(__instance, Time.deltaTime);
                PPRState.TickCounterSpeed(__instance, PPRAccess.InAttack(__instance));
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[PPR] TickPatch 오류: {e.Message}"); }
        }
    }

    public static class PPRVFXHelper
    {
        // 호출 스택 덤프 상한. 첫 N회만 남기고 개수는 계속 센다.
        private const int StackTraceLogLimit = 3;
        /// <summary>
        /// Counts every clone made so far. Only the first StackTraceLogLimit clones log a call
        /// stack.
        /// </summary>
        private static int _spawnCallCount;

        // 곧바로 만들지 않고 다음 프레임에 만든다.
        public static Coroutine SpawnLocalVFXDeferred(
            MonoBehaviour host,
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            System.Action<GameObject> onSpawned)
        {
            // Without a host to run the coroutine, the spawn happens at once and the callback runs
            // before this method returns.
            if (host == null)
            {
                onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
                return null;
            }
            return host.StartCoroutine(SpawnLocalVFXRoutine(prefabName, position, rotation, onSpawned));
        }

        private static IEnumerator SpawnLocalVFXRoutine(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            System.Action<GameObject> onSpawned)
        {
            // Waits one frame, then clones the prefab and passes the result, or null, to the
            // callback.
            yield return null;
            onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
        }

        private static GameObject SpawnLocalVFXImmediate(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Without a scene instance or a prefab name, null is returned and no clone is made.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return null;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[PPR] VFX 프리팹 없음: {prefabName}");
                return null;
            }

            // 진단용 — 이 SpawnLocalVFX 실행이 어떤 경로에서 호출됐는지 콜 스택을 남김 (처음 몇 회만)
            int callIndex = ++_spawnCallCount;
            // With a limit of 3, the fourth and later spawns still raise the count but log no
            // stack.
            if (callIndex <= StackTraceLogLimit)
            {
                Plugin.Log.LogInfo($"[VFX-DIAG] SpawnLocalVFX 실행#{callIndex} 호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }

            // 프리팹이 꺼진 동안 복제한다: 복제본은 Awake/Start 없이 생성되고,
            // 색이 덮인 뒤 PPRState 가 SetActive(true) 로 Awake/Start 를 처음 돌린다.
            bool prefabWasActive = prefab.activeSelf;
            // Deactivating the prefab makes Instantiate produce an inactive clone. The prefab's
            // own active state is restored right after the copy is made.
            prefab.SetActive(false);
            GameObject clone = Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(prefabWasActive);

            // 네트워크·피해 관련 컴포넌트는 즉시 제거한다
            DestroyImmediateAndVerify<ZNetView>(clone, "ZNetView", callIndex);
            // Each strip runs on the still inactive clone, so these components are removed before
            // they ever awaken.
            DestroyImmediateAndVerify<ZSyncTransform>(clone, "ZSyncTransform", callIndex);
            DestroyImmediateAndVerify<ZSyncAnimation>(clone, "ZSyncAnimation", callIndex);
            DestroyImmediateAndVerify<Aoe>(clone, "Aoe", callIndex);

            return clone;
        }

        // 컴포넌트를 제거한 뒤 남아 있는 것이 있으면 로그와 리포트로 남긴다.
        private static void DestroyImmediateAndVerify<T>(GameObject obj, string label, int callIndex) where T : Component
        {
            // includeInactive is true because the clone and its children are inactive at this
            // point.
            foreach (T comp in obj.GetComponentsInChildren<T>(true))
                Object.DestroyImmediate(comp);

            // A second query checks whether anything survived DestroyImmediate. Only then are the
            // error and the report written.
            T[] remaining = obj.GetComponentsInChildren<T>(true);
            if (remaining.Length > 0)
            {
                Plugin.Log.LogError($"[VFX-DIAG] SpawnLocalVFX 실행#{callIndex} — DestroyImmediate 거부 감지: {label} {remaining.Length}개가 제거 후에도 여전히 존재함 (물리/애니메이션 콜백 컨텍스트 의심)");
                PPRFreezeReporter.Append(
                    "DestroyImmediate 거부",
                    $"SpawnLocalVFX 실행#{callIndex} — 컴포넌트={label}, 잔존 개수={remaining.Length}\n" +
                    "(이 시점에는 아직 무한 로딩이 발생하지 않았을 수 있으나, 유령 ZNetView가 남아 이후 RemoveObjects 예외로 이어질 수 있음)\n" +
                    $"호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }
        }
    }

    // 퍼펙트 패링 판정 시 방어 무기의 기본 방어 이펙트를 잠시 비워 두고, 원래 리스트는 Postfix 에서 되돌린다.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class PPRVFXSuppressPatch
    {
        /// <summary>
        /// The blocker's effect list that was emptied in Prefix, kept so that Postfix can put its
        /// original array back.
        /// </summary>
        private static EffectList _targetList;
        private static EffectList.EffectData[] _savedEffects;

        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, float ___m_blockTimer)
        {
            // Both fields are cleared first, so Postfix restores only what this same call saved.
            _targetList = null;
            _savedEffects = null;
            if (!PPRConfig.Enable.Value || !PPRConfig.VFXEnabled.Value || !PPRConfig.VFXColorEnabled.Value)
                return;

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;

            ItemDrop.ItemData blocker = PPRAccess.GetCurrentBlocker(__instance);
            // Weapons whose timed block bonus is 1 or lower never count as a parry here.
            if (blocker == null || blocker.m_shared.m_timedBlockBonus <= 1f) return;

            // With a ParryWindow of 0.25, a block timer of 0.1 counts as a parry. A timer of 0.3
            // or any negative value does not.
            bool isParry = ___m_blockTimer >= 0f && ___m_blockTimer < PPRConfig.ParryWindow.Value;
            if (!isParry) return;

            _targetList = blocker.m_shared.m_blockEffect;
            _savedEffects = _targetList.m_effectPrefabs;
            // Only the array reference is swapped for an empty one. The saved array itself is not
            // changed.
            _targetList.m_effectPrefabs = System.Array.Empty<EffectList.EffectData>();
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Does nothing unless Prefix emptied a list in this same call.
            if (_targetList == null || _savedEffects == null) return;
            _targetList.m_effectPrefabs = _savedEffects;
            _targetList = null;
            _savedEffects = null;
        }
    }
}

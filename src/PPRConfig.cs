/*
 * Binds every plugin setting to the BepInEx config file under four sections and exposes each as a
 * static ConfigEntry that the patches read live through Value. Init must run before any patch
 * reads an entry; until then every field is null. Plugin.Awake calls it ahead of PatchAll to
 * ensure this. Numeric entries carry AcceptableValueRange limits, so out-of-range values in the
 * file are clamped into range.
 */
using BepInEx.Configuration;

namespace PPR
{
    /// <summary>
    /// 퍼펙트 패링 관련 설정 항목을 BepInEx 컨픽에 바인딩하는 클래스.
    /// </summary>
    public static class PPRConfig
    {
        /// <summary>
        /// Section names group entries in the file. Renaming one moves its entries to a new
        /// section, and values saved under the old name are no longer read.
        /// </summary>
        private const string SEC        = "Perfect Parry";
        private const string SEC_DMG    = "Perfect Parry - Damage Reduction";
        private const string SEC_VFX    = "Perfect Parry - Effect";
        private const string SEC_RANGED = "Perfect Parry - Ranged";

        public static ConfigEntry<bool>  Enable;
        /// <summary>
        /// Upper limit in seconds on the block timer for a perfect parry. The range stops at 0.24
        /// so it stays below the 0.25 normal-parry limit written into the block patch.
        /// </summary>
        public static ConfigEntry<float> ParryWindow;
        public static ConfigEntry<float> CounterWindow;
        /// <summary>
        /// Multiplies the speed returned by the animation speed callback while the counter speed
        /// window is active and the player is attacking. A value of 1.0 leaves speed unchanged.
        /// </summary>
        public static ConfigEntry<float> CounterSpeedMultiplier;

        // 데미지 감소
        public static ConfigEntry<bool>  DamageReductionEnabled;
        /// <summary>
        /// Percent removed from incoming damage during the counter window. The damage patch turns
        /// it into a factor of 1 - p/100, so 50 gives 0.5 and 100 gives 0.
        /// </summary>
        public static ConfigEntry<float> DamageReductionPercent;

        // VFX
        public static ConfigEntry<bool>  VFXEnabled;
        /// <summary>
        /// Also compared by ordinal equality in the RemoveObjects diagnostics to label ghost
        /// entries as PPR-owned.
        /// </summary>
        public static ConfigEntry<string> VFXPrefab;
        public static ConfigEntry<float> VFXOffsetX;
        public static ConfigEntry<float> VFXOffsetY;
        public static ConfigEntry<float> VFXOffsetZ;
        public static ConfigEntry<bool>  VFXColorEnabled;
        public static ConfigEntry<string> VFXColorHex;

        // 원거리
        public static ConfigEntry<bool>  RangedNoStagger;
        /// <summary>
        /// Gates reflection on perfect parries only. Normal-parry reflection has its own
        /// NormalParryReflect switch.
        /// </summary>
        public static ConfigEntry<bool>  ProjectileReflect;
        /// <summary>
        /// Scales the damage snapshotted before the block, so 3.0 turns a 20-damage hit into a
        /// 60-damage reflection. A value of 0 reflects with no damage. NormalParryReflectDamageMult
        /// works the same way for normal parries.
        /// </summary>
        public static ConfigEntry<float> ProjectileReflectDamageMult;
        public static ConfigEntry<bool>  NormalParryReflect;
        public static ConfigEntry<float> NormalParryReflectDamageMult;

        /// <summary>
        /// Bind returns the value already stored under a section and key, so edited values survive
        /// restarts. Defaults apply only to keys not yet in the file.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enable               = cfg.Bind(SEC, "(Enable) Perfect Parry", true, "Enable or disable the Perfect Parry feature.");
            ParryWindow          = cfg.Bind(SEC, "(Parry) Detection Window (sec)", 0.1f,
                new ConfigDescription("Time window to register a perfect parry. Must be shorter than the base perfect block window (0.25s).", new AcceptableValueRange<float>(0.01f, 0.24f)));
            CounterWindow        = cfg.Bind(SEC, "(Counter) Input Window (sec)", 1.0f,
                new ConfigDescription("Time after a successful parry during which you can press the secondary attack key to trigger a counter.", new AcceptableValueRange<float>(0.1f, 2.0f)));
            CounterSpeedMultiplier = cfg.Bind(SEC, "(Counter) Animation Speed Multiplier", 2.0f,
                new ConfigDescription("Animation speed multiplier for the counter special attack. 2.5 = 2.5x faster.", new AcceptableValueRange<float>(1.0f, 5.0f)));

            DamageReductionEnabled = cfg.Bind(SEC_DMG, "(Enable) Damage Reduction", true, "Reduce incoming damage during the counter window after a successful parry.");
            DamageReductionPercent = cfg.Bind(SEC_DMG, "(Damage Reduction) Reduction Rate (%)", 50f,
                new ConfigDescription("Damage reduction percentage during the counter window. 50 = 50% less damage.", new AcceptableValueRange<float>(0f, 100f)));

            VFXEnabled          = cfg.Bind(SEC_VFX, "(Enable) Head Effect", true, "Show a VFX above the player's head on successful parry.");
            VFXPrefab           = cfg.Bind(SEC_VFX, "(Effect) VFX Name", "vfx_blocked", "Name of the VFX prefab to display. Must be a valid ZNetScene prefab name.");
            VFXOffsetX          = cfg.Bind(SEC_VFX, "(Effect) Offset X", 0f,
                new ConfigDescription("Horizontal offset (left/right) relative to the player.", new AcceptableValueRange<float>(-5f, 5f)));
            VFXOffsetY          = cfg.Bind(SEC_VFX, "(Effect) Offset Y", 1.25f,
                new ConfigDescription("Vertical offset (height) relative to the player. Default 2.5 = above head.", new AcceptableValueRange<float>(-2f, 8f)));
            VFXOffsetZ          = cfg.Bind(SEC_VFX, "(Effect) Offset Z", 0f,
                new ConfigDescription("Depth offset (forward/back) relative to the player.", new AcceptableValueRange<float>(-5f, 5f)));
            VFXColorEnabled     = cfg.Bind(SEC_VFX, "(Effect) Custom Color Enabled", true, "Apply a custom color to the perfect parry VFX. Only affects the PPR-spawned effect, not the vanilla block VFX.");
            VFXColorHex        = cfg.Bind(SEC_VFX, "(Effect) Custom Color (Hex)", "#4DB8FF", "Hex color code for the perfect parry VFX. Examples: #FF4444 (red), #44FF88 (green), #4DB8FF (blue), #FFD700 (gold).");

            RangedNoStagger      = cfg.Bind(SEC_RANGED, "(Enable) Ranged No Stagger", true, "Ranged attackers are not staggered when their projectile is blocked or parried.");
            ProjectileReflect    = cfg.Bind(SEC_RANGED, "(Enable) Projectile Reflect", true, "Reflect projectiles back on perfect parry.");
            ProjectileReflectDamageMult = cfg.Bind(SEC_RANGED, "(Reflect) Perfect Parry Damage Multiplier", 3.0f, 
                new ConfigDescription("Damage multiplier for reflected projectiles on perfect parry.", new AcceptableValueRange<float>(0f, 10f)));
            NormalParryReflect   = cfg.Bind(SEC_RANGED, "(Enable) Normal Parry Reflect", true, "Reflect projectiles on normal parry (vanilla timed block window, outside perfect parry window).");
            NormalParryReflectDamageMult = cfg.Bind(SEC_RANGED, "(Reflect) Normal Parry Damage Multiplier", 2.0f,
                new ConfigDescription("Damage multiplier for reflected projectiles on normal parry.", new AcceptableValueRange<float>(0f, 10f)));
        }
    }
}

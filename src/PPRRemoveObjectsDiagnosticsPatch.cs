/*
 * Watches ZNetScene.RemoveObjects through a Harmony finalizer. When it throws, the finalizer scans
 * m_instances for ghost entries, whose Unity object is destroyed while the reference remains. Each
 * ghost is reported with its ZDO, a prefab name resolved from the ZDO's prefab hash, and an owner
 * label drawn from a fixed name set or the configured PPR effect. The first five exceptions get a
 * full scan, an error log and a report file section; after that only every hundredth is logged.
 * The exception is returned in every case, so it propagates unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    // =========================================================
    //  PPR 진단: ZNetScene.RemoveObjects() NRE 유령 항목 출처 추적
    // =========================================================
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class PPRRemoveObjectsDiagnosticsPatch
    {
        /// <summary>
        /// Only incremented, never reset, so the detailed limit applies once per load.
        /// </summary>
        private static int _exceptionCount = 0;
        // bossadd 쪽에서 스폰하는 것으로 분류하는 VFX 프리팹 이름
        private static readonly HashSet<string> BossaddKnownVfx = new HashSet<string>(StringComparer.Ordinal)
        {
            "lightningAOE",
            "vfx_GodExplosion",
            "fx_eikthyr_stomp",
            "vfx_spawn_small"
        };
        private const int DetailedLogLimit = 5;        // NRE 발생 시 유령 항목 상세 스캔을 몇 번까지 할지
        /// <summary>
        /// Example: exceptions 1 to 5 are scanned in detail, 6 to 99 are silent, and then 100, 200
        /// and so on each log one line.
        /// </summary>
        private const int SampledLogInterval = 100;    // 그 이후엔 N번마다 상세 로그를 남겨 로그 폭주 방지

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception)
        {
            // A null exception means RemoveObjects finished normally, and returning null keeps it
            // so.
            if (__exception == null) return null;

            int count = ++_exceptionCount;
            if (count <= DetailedLogLimit)
            {
                string ghostInfo = LogGhostEntries(count);
                Plugin.Log.LogError($"[RO-DIAG] RemoveObjects 예외 #{count}:\n{__exception}");
                PPRFreezeReporter.Append(
                    "RemoveObjects 예외",
                    $"발생 횟수: #{count}\n\n예외:\n{__exception}\n\n" +
                    $"유령 ZNetView 스캔 결과:\n{ghostInfo}");
            }
            else if (count % SampledLogInterval == 0)
            {
                Plugin.Log.LogError($"[RO-DIAG] RemoveObjects 예외 누적 {count}회 ({SampledLogInterval}회마다 샘플 로그)");
            }

            // 예외를 그대로 다시 던짐
            return __exception;
        }

        private static string LogGhostEntries(int occurrence)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return "(ZNetScene.instance == null)";

                StringBuilder sb = new StringBuilder();
                int ghostCount = 0;
                foreach (KeyValuePair<ZDO, ZNetView> kvp in scene.m_instances)
                {
                    // Unity's == reports a destroyed object as null while ReferenceEquals still
                    // sees the managed reference. Together they separate ghosts from entries that
                    // are null outright.
                    if (!ReferenceEquals(kvp.Value, null) && kvp.Value == null) // 유령: 참조는 남았지만 Unity 객체는 파괴됨
                    {
                        ghostCount++;
                        string prefabName = ResolvePrefabName(scene, kvp.Key);
                        string owner = ClassifyOwner(prefabName);
                        sb.AppendLine($"  - zdo={kvp.Key} prefab='{prefabName}' owner={owner}");
                    }
                }

                // The returned text goes into the report file, so the no-ghost case returns an
                // explanatory string instead of an empty one.
                if (ghostCount > 0)
                {
                    Plugin.Log.LogError($"[VFX-DIAG] RemoveObjects 예외 #{occurrence} — 유령 ZNetView {ghostCount}개 발견:\n{sb}");
                    return sb.ToString();
                }
                Plugin.Log.LogWarning($"[VFX-DIAG] RemoveObjects 예외 #{occurrence} — 유령 ZNetView 스캔에서 못 찾음 (다른 원인 가능성, 스택트레이스 참고).");
                return "(유령 ZNetView 없음 — 다른 원인 가능성)";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[VFX-DIAG] 유령 항목 스캔 중 추가 예외(무시): {e.Message}");
                return $"(스캔 중 예외: {e.Message})";
            }
        }

        private static string ResolvePrefabName(ZNetScene scene, ZDO zdo)
        {
            try
            {
                // Each ZDO is resolved under its own try, so one failing entry yields a
                // placeholder name and the scan continues.
                int prefabHash = zdo.GetPrefab();
                GameObject prefab = scene.GetPrefab(prefabHash);
                return prefab != null ? prefab.name : $"(unknown hash:{prefabHash})";
            }
            catch { return "(zdo 접근 실패)"; }
        }

        private static string ClassifyOwner(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return "UNKNOWN";
            string ppr = PPRConfig.VFXPrefab?.Value;
            // The PPR check runs before the fixed set, so a configured name that is also in that
            // set is labelled PPR. The null-conditional keeps this working before config init.
            if (!string.IsNullOrEmpty(ppr) && string.Equals(prefabName, ppr, StringComparison.Ordinal)) return "PPR";
            if (BossaddKnownVfx.Contains(prefabName)) return "bossadd";
            return "UNKNOWN(직접 확인 필요)";
        }
    }
}

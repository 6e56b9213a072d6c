/*
 * Tests the diagnostics around ZNetScene.RemoveObjects. Each test lists network views, some
 * already destroyed, calls RemoveObjects, and checks both the captured console text and the report
 * file beside the plugin assembly. A listed view whose object is destroyed is expected to make
 * RemoveObjects throw a NullReferenceException and to be reported with its prefab and an owner
 * label. The constructor resets the patch's counter and deletes the report, and Dispose empties
 * m_instances so listed views do not reach later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PPR;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DiagnosticsTests : IDisposable
{
    private static readonly string ReportPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "PPR-freeze-report.txt");
    private readonly List<ZDO> m_listed = new List<ZDO>();

    public DiagnosticsTests()
    {
        _ = Host.Plugin; // loads the plugin and the scene when this class runs first
        // The counter is static on the patch and outlives each test. Resetting it keeps the
        // first-five rule from depending on test order.
        Traverse.Create(typeof(PPRRemoveObjectsDiagnosticsPatch)).Field("_exceptionCount").SetValue(0);
        File.Delete(ReportPath);
    }

    public void Dispose() => ZNetScene.instance.m_instances.Clear();

    private void List(string prefab, bool destroyed)
    {
        GameObject go = new GameObject(prefab + "(Clone)");
        ZDO zdo = new ZDO { m_prefab = prefab.GetStableHashCode() };
        ZNetScene.instance.m_instances[zdo] = go.AddComponent<ZNetView>();
        m_listed.Add(zdo);
        // Destroying the object leaves its m_instances entry pointing at a dead view, which is the
        // case being reported.
        if (destroyed) Object.Destroy(go);
    }

    private string RemoveObjects(bool throws) => Host.Capture(() =>
    {
        // Assert.Throws runs inside Capture, so the text logged before the exception is still
        // returned.
        if (throws) Assert.Throws<NullReferenceException>(() => ZNetScene.instance.RemoveObjects(m_listed, new List<ZDO>()));
        else ZNetScene.instance.RemoveObjects(m_listed, new List<ZDO>());
    });

    [Fact]
    public void GhostViewsAreReportedWithOwner()
    {
        GameObject stomp = new GameObject("fx_eikthyr_stomp");
        // Registering the stomp prefab lets its hash resolve to a name. fx_unregistered is left
        // out, so it can only be reported by hash.
        ZNetScene.instance.m_prefabs.Add(stomp);
        List("vfx_blocked", true);
        List("fx_eikthyr_stomp", true);
        List("fx_unregistered", true);
        List("arrow", false);
        string log = RemoveObjects(true);
        ZNetScene.instance.m_prefabs.Remove(stomp);

        string report = File.ReadAllText(ReportPath);
        Assert.Contains("[RemoveObjects 예외]", report);
        Assert.Contains("NullReferenceException", report);
        foreach (string text in new[] { log, report })
        {
            Assert.Contains("prefab='vfx_blocked' owner=PPR", text);
            Assert.Contains("prefab='fx_eikthyr_stomp' owner=bossadd", text);
            Assert.Contains($"prefab='(unknown hash:{"fx_unregistered".GetStableHashCode()})' owner=UNKNOWN(직접 확인 필요)", text);
            Assert.DoesNotContain("prefab='arrow'", text);
        }
    }

    [Fact]
    public void NoGhostNoReport()
    {
        List("arrow", false);
        Assert.Equal("", RemoveObjects(false));
        Assert.False(File.Exists(ReportPath));
    }

    [Fact]
    public void AfterFiveOnlyEveryHundredthIsLogged()
    {
        List("vfx_blocked", true);
        // Calls 1 to 5 are logged and write the report, so the file is deleted before the quiet
        // stretch is checked.
        for (int i = 1; i <= 5; i++) RemoveObjects(true);
        File.Delete(ReportPath);
        // Calls 6 to 99 must give neither console text nor a report. The 100th logs the running
        // total.
        for (int i = 6; i < 100; i++) Assert.Equal("", RemoveObjects(true));
        Assert.False(File.Exists(ReportPath));
        Assert.Contains("RemoveObjects 예외 누적 100회", RemoveObjects(true));
    }
}

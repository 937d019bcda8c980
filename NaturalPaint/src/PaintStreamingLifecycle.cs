/*
 * Spreads the first paint tracking of streamed-in pieces over frames. Pieces wait in a FIFO of at
 * most 512. Enqueue admits them, Tick hands a time-limited batch to NaturalPaintPlugin.Track, and
 * the Harmony prefix on Piece.OnDestroy calls Destroyed to drop them. A piece that cannot be
 * queued, or whose processing fails, gets its own PaintPieceLifetime component instead. Stop
 * clears all state, and Enqueue then falls back until Start runs again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>Specialized high-watermark admission for streamed persistent pieces; independent of InstaPort.</summary>
public static class PaintStreamingLifecycle
{
    public const int ApiVersion = 1; public const int Capacity = 512;
    static readonly LinkedList<Piece> order = new LinkedList<Piece>();
    /// <summary>
    /// The queue node for each waiting piece, so removal from the list needs no search.
    /// </summary>
    static readonly Dictionary<Piece, LinkedListNode<Piece>> pending = new Dictionary<Piece, LinkedListNode<Piece>>(PaintPieceIdentity.Instance);
    /// <summary>
    /// Pieces this class is responsible for: queued ones plus tracked ones not yet destroyed.
    /// </summary>
    static readonly HashSet<Piece> owned = new HashSet<Piece>(PaintPieceIdentity.Instance);
    static bool stopping; static int admitted, processed, cleaned, fallbacks, peak; static double cpu, maxCpu; static float nextReport;
    static double Ms(long began) { return (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency; }
    public static void Start() { stopping = false; UnityEngine.Debug.Log("[paint.lifecycle] shared_lifecycle=1 capacity=512 per_piece_helpers=false independent_of_instaport=true"); }
    public static void Enqueue(Piece piece)
    {
        if (!NaturalPaintPlugin.Ready || Application.isBatchMode || piece == null) return;
        if (stopping) { Fallback(piece); return; }
        try
        {
            // A piece is admitted once. Owned pieces and pieces that already have a helper are
            // skipped.
            if (owned.Contains(piece) || piece.GetComponent<PaintPieceLifetime>() != null) return;
            // A full queue does not wait; the extra piece gets its own helper.
            if (pending.Count >= Capacity) { Fallback(piece); return; }
            pending.Add(piece, order.AddLast(piece)); owned.Add(piece); admitted++; peak = Math.Max(peak, pending.Count);
        }
        catch (Exception e) { Report(e); Fallback(piece); }
    }
    static void Remove(Piece piece)
    {
        LinkedListNode<Piece> node;
        // The cast tests for a true null, so destroyed pieces, which Unity's == reports as null,
        // are still removed.
        if ((object)piece == null || !pending.TryGetValue(piece, out node)) return;
        pending.Remove(piece); order.Remove(node);
    }
    /// <summary>
    /// Unity's null check comes after the bookkeeping, so a destroyed piece is unlisted but gets no
    /// component.
    /// </summary>
    static void Fallback(Piece piece) { Remove(piece); owned.Remove(piece); fallbacks++; if (piece == null) return; try { if (piece.GetComponent<PaintPieceLifetime>() == null) piece.gameObject.AddComponent<PaintPieceLifetime>(); } catch (Exception e) { Report(e); } }
    /// <summary>
    /// Only owned pieces are cleaned, so pieces handled by helpers are left to them.
    /// </summary>
    public static void Destroyed(Piece piece) { if ((object)piece == null || !owned.Remove(piece)) return; Remove(piece); NaturalPaintPlugin.ForgetDestroyedPiece(piece); cleaned++; }
    public static void Tick()
    {
        if (stopping || !NaturalPaintPlugin.Ready || Application.isBatchMode) return;
        long began = Stopwatch.GetTimestamp();
        // At most 64 pieces, and no new one after 0.35 ms. The time is checked before each piece,
        // so one slow Track can still overrun.
        for (int i = 0; i < 64 && order.First != null && Ms(began) < .35; i++)
        {
            // A destroyed piece is dequeued and disowned without tracking. The reference comparer
            // still finds it in the owned set.
            var piece = order.First.Value; Remove(piece); if (piece == null) { owned.Remove(piece); continue; }
            long start = Stopwatch.GetTimestamp();
            try { if (!piece.gameObject.activeInHierarchy || NaturalPaintPlugin.Instance == null) Fallback(piece); else { NaturalPaintPlugin.Instance.Track(piece); processed++; } }
            catch (Exception e) { Report(e); Fallback(piece); }
            double spent = Ms(start); cpu += spent; maxCpu = Math.Max(maxCpu, spent);
        }
        // Logs at most every 5 seconds of unscaled time, and not at all when nothing happened.
        if (Time.unscaledTime < nextReport || admitted + processed + cleaned + fallbacks == 0) return; nextReport = Time.unscaledTime + 5f;
        UnityEngine.Debug.Log("[paint.lifecycle] admitted=" + admitted + " tracked=" + processed + " pending=" + pending.Count + " peak=" + peak + " owned=" + owned.Count + " cleaned=" + cleaned + " fallback_helpers=" + fallbacks + " track_cpu_ms=" + cpu.ToString("F2") + " max_track_ms=" + maxCpu.ToString("F2"));
        // Only the window counters reset. The pending and owned counts carry over.
        fallbacks = cleaned = processed = admitted = 0; peak = 0; cpu = maxCpu = 0;
    }
    /// <summary>
    /// True if any queued, active piece is in the zone of the given position or in one of its eight
    /// neighbours.
    /// </summary>
    public static bool PendingInArea(Vector3 position)
    {
        if (order.Count == 0) return false;
        Vector2s zone = ZoneSystem.GetZone(position);
        foreach (var piece in order)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy) continue;
            Vector2s pieceZone = ZoneSystem.GetZone(piece.transform.position);
            if (Math.Abs(pieceZone.x - zone.x) <= 1 && Math.Abs(pieceZone.y - zone.y) <= 1) return true;
        }
        return false;
    }
    public static void Stop() { stopping = true; pending.Clear(); order.Clear(); owned.Clear(); }
    static void Report(Exception e) { if (NaturalPaintPlugin.Instance != null) NaturalPaintPlugin.Instance.ReportOnce("paint.lifecycle", e); }
}
/// <summary>
/// Matches pieces by reference and identity hash, so a destroyed piece still finds its own entry.
/// </summary>
internal sealed class PaintPieceIdentity : IEqualityComparer<Piece> { internal static readonly PaintPieceIdentity Instance = new PaintPieceIdentity(); public bool Equals(Piece a, Piece b) { return ReferenceEquals(a, b); } public int GetHashCode(Piece piece) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(piece); } }
[HarmonyPatch(typeof(Piece), "OnDestroy")]
internal static class PaintStreamingDestroyPatch { static void Prefix(Piece __instance) { PaintStreamingLifecycle.Destroyed(__instance); } }

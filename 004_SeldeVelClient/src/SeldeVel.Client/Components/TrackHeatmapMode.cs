/*
 * Lists three heatmap modes: None, Speed and Braking, in that order.
 */
namespace SeldeVel.Client.Components;

public enum TrackHeatmapMode { None, Speed, Braking }

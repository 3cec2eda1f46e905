using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.App.Screens;

/// <summary>The guest area's other halves of the pieces: line ⋯ tray, caller, delivery, guest paper.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>A kitchen step of the ⋯ tray: done when the cloud took it or queued it.</summary>
    System.Threading.Tasks.Task LineMoreRunAsync(System.Threading.Tasks.Task<LifecycleResult> run, string done) =>
        LineMoreRunAsync(run.ContinueWith(r => r.Result.Ok, System.Threading.Tasks.TaskScheduler.Default), done);
}

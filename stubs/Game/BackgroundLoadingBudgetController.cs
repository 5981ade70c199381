// Stand-in for the game's BackgroundLoadingBudgetController (game): requests for a background loading priority.
using System.Collections.Generic;
using UnityEngine;

public static class BackgroundLoadingBudgetController
{
    private static readonly List<ThreadPriority> s_requests = new List<ThreadPriority>();

    public static void RequestLoadingBudget(ThreadPriority priority) { s_requests.Add(priority); }

    public static void ReleaseLoadingBudgetRequest(ThreadPriority priority) { s_requests.Remove(priority); }
}

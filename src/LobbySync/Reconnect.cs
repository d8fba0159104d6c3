/*
 * Unity component that retries joining the competition server after the connection drops, only on
 * the lobby master, one attempt about every 181 Update calls and at most three per drop. A
 * disconnect resets the counter to zero, and a connect sets it to int.MaxValue, which stops
 * retries until the next drop.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using MonoBehaviour = UnityEngine.MonoBehaviour;

namespace TimeAttackCore.LobbySync;

internal class Reconnect : MonoBehaviour
{
    static int reconnectAttempts = int.MaxValue;
    int internalTimer = 180;

    public Reconnect()
    {
    }

    /// <summary>
    /// Required by Il2CppInterop so the native side can wrap existing objects of this injected
    /// type.
    /// </summary>
    public Reconnect(IntPtr valuePointer) : base(valuePointer)
    {
    }

    public static void Register()
    {
        ClassInjector.RegisterTypeInIl2Cpp<Reconnect>();

        TimeAttackCore.API.ApiClient.OnConnect += () => reconnectAttempts = int.MaxValue;
        TimeAttackCore.API.ApiClient.OnDisconnect += () => reconnectAttempts = 0;
    }

    public void Update()
    {
        if (internalTimer-- > 0)
            return;
        internalTimer = 180;

        if (reconnectAttempts > 2 || TimeAttackCore.API.ApiClient.ApiInstance.IsOpen)
            return;

        if (!SNetwork.SNet.IsMaster)
            return;

        reconnectAttempts++;
        Plugin.L.LogWarning($"Attempted reconnect: {reconnectAttempts}");
        _ = Plugin.Api.JoinAsync(TimeAttackCore.Data.TimeAttackConfig.GetLogin(), ServerUpdates.HandlerList.Handle);
    }
}

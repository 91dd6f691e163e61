/*
 * Contract for update checks: periodic, at user request, automatic inside or outside the connect
 * flow, and silent, plus closing all update windows.
 */
using System;
using System.Threading.Tasks;

namespace WinClient.Services.Update;

public interface IServiceUpdate
{
    void RunPeriodicCheckUpdate();
    void StopPeriodicCheckUpdate();
    Task CheckUpdateAtUserRequest(Action windowClosed = null);
    Task CheckUpdateAutomatic(Action windowClosed, bool connectFlow);
    Task CheckUpdateSilent();
    void CloseAllWindows();
}

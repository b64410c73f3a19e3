/*
 * Contract for registering handlers for config updates and for tasks created under a method name,
 * then asynchronously reporting task results and pushing new config.
 */
using System;
using System.Threading.Tasks;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces
{
    public interface ITerminalService
    {
        void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class;

        void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
           where TPayload : class;

        /// <summary>
        /// filePath defaults to null, so callers may omit it.
        /// </summary>
        Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result,
            string filePath = null) where TResult : class;

        Task UpdateConfigAsync<TConfig>(TConfig config) where TConfig : class;
    }
}

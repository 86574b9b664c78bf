/*
 * Resolves a logger typed to the concrete subclass from the application host's services and hands
 * both to the subclass's Initialize during construction.
 */
using System;

using Microsoft.Extensions.Logging;

namespace Application.NDI.Bridge.Common.ViewModels;

public abstract class BridgeViewModel : Application.NDI.Common.BaseViewModel
{
	public abstract void Initialize(IServiceProvider serviceProvider, ILogger logger);

	public BridgeViewModel() : base()
	{
		Type typedLogger = typeof(ILogger<>).MakeGenericType(this.GetType());
		ILogger? logger = Application.NDI.Common.NDIApplication.Host.Services.GetService(typedLogger) as ILogger;

		// Runs before the derived constructor's body; the logger is null when the host has no
		// matching ILogger<T> registered.
		Initialize(Application.NDI.Common.NDIApplication.Host.Services, logger!);
	}
}

/*
 * Base view model that resolves an ILogger for its runtime subclass from the host's services
 * during construction and passes both to the abstract Initialize.
 */
using Application.NDI.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace Application.NDI.Bridge.UI.ViewModels;

public abstract class BridgeViewModel : BaseViewModel
{
  public BridgeViewModel()
  {
    var loggerType = typeof(ILogger<>).MakeGenericType(GetType());
    var logger = NDIApplication._Host.Services.GetService(loggerType) as ILogger;
    // Initialize runs inside this base constructor, before the subclass constructor body, so
    // fields that body assigns are not yet set.
    Initialize(NDIApplication._Host.Services, logger);
  }
  
  public abstract void Initialize(IServiceProvider serviceProvider, ILogger logger);
}

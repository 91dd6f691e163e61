/*
 * Looks up a SolidColorBrush by key in a resource dictionary and falls back to gray. A null
 * dictionary or an empty name returns gray without logging. A missing key or a resource of another
 * type is logged and also returns gray.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using NLog;
using WinClient.Common;

namespace WinClient.Services.ClientColors;

public class ClientColors(IDictionary resources, ILogger logger) : IClientColors
{
    private readonly IDictionary _resources = resources;
    private readonly ILogger _logger = logger;
    private readonly SolidColorBrush DefaultColor = Brushes.Gray;
    
    public SolidColorBrush GetByName(string colorName)
    {
        try
        {
            if (_resources == null || string.IsNullOrEmpty(colorName))
                return DefaultColor;

            // Example: a key mapped to a LinearGradientBrush fails this type check and throws, so
            // the catch logs it and returns gray.
            if ((_resources[colorName] ?? throw new KeyNotFoundException(colorName)) is not SolidColorBrush color)
                throw new Exception("'" + colorName + "' resource is not of type SolidColorBrush");
            
            return color;
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
            return DefaultColor;
        }
    }
}

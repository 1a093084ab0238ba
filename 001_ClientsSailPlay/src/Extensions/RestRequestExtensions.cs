using System;
using System.Collections.Generic;

using Clients.SailPlay.Enums;
using Newtonsoft.Json;
using RestSharp;

namespace Clients.SailPlay.Extensions;

public static class RestRequestExtensions
{
    private const string DateStringFormat = "yyyy-MM-dd";

/// <summary>
/// Adds a query param if it is not null
/// </summary>
    public static RestRequest AddParameterIfNotNull(this RestRequest request, string name, string value)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (value == null)
        {
            return request;
        }

        return request.AddParameter(name, value);
    }

    /// <summary>
    /// Adds a query param if it is not null
    /// </summary>
    public static RestRequest AddParameterIfNotNull<TKey>(this RestRequest request, KeyValuePair<TKey,object> valuePair) where TKey : Enum
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }
            
        return AddParameterIfNotNull(request, valuePair.Key.GetParamName(), valuePair.Value);
    }

    /// <summary>
    /// Adds a query param if it is not null
    /// </summary>
    public static RestRequest AddParameterIfNotNull(this RestRequest request, string name, object value)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (value == null)
        {
            return request;
        }

        if (value is string @string)
        {
            return AddParameterIfNotNull(request, name, @string);
        }

        if (value is DateTime dateTime)
        {
            return AddParameterIfNotNull(request, name, dateTime);
        }
            
        if (value is DateTimeOffset dateTimeOffset)
        {
            return AddParameterIfNotNull(request, name, dateTimeOffset);
        }

        if (value is Gender gender)
        {
            return AddParameterIfNotNull(request, name, gender);
        }
            
        return AddParameterIfNotNull(request,name,JsonConvert.SerializeObject(value));

    }

    /// <summary>
    /// Adds a DateTime query param if it is not null  
    /// </summary>
    public static RestRequest AddParameterIfNotNull(this RestRequest request, string name, DateTime value)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return request.AddParameter(name, value.ToString(DateStringFormat));
    }
        
    /// <summary>
    /// Adds a DateTimeOffset query param if it is not null  
    /// </summary>
    public static RestRequest AddParameterIfNotNull(this RestRequest request, string name, DateTimeOffset value)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return request.AddParameter(name, value.ToString(DateStringFormat));
    }
        

    /// <summary>
    /// Adds a Gender query param if not default  
    /// </summary>
    public static RestRequest AddParameterIfNotNull(this RestRequest request, string name, Gender value)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (value != Gender.None)
        {
            return request.AddParameter(name, ((int) value).ToString());
        }
            
        return request;
    }
}

/*
 * Exposes read-only application settings: a service address, company, region and project ids and
 * names, and feature switches, with other values fetched by key.
 */
using System;

namespace AppManager.Interface
{
    public interface IConfiguration
    {
        string WebServiceHostAddress { get;}
        Guid CompanyId { get;}
        string CompanyName { get;}
        Guid RegionId { get;}
        string RegionName { get;}
        Guid ProjectId { get;}
        string ProjectName { get;}               

        bool IsSearchPanelClosed { get; }

        bool IsCentralManagement { get; }

        bool IsVending { get; }

        bool IsWriteCard { get; }

        /// <summary>
        /// Returns object, so callers cast the result to the type they expect.
        /// </summary>
        object GetConfigurationValue(string key);      
    }
}

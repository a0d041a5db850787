using System;
using System.Collections.Generic;
using System.Linq;
using StubInstaller.Models;

namespace StubInstaller
{
    /// <summary>
    /// Chooses which API base URL the installer talks to.
    /// </summary>
    public static class ApiHelper
    {
        /// <summary>
        /// Default API server
        /// </summary>
        public const String DEFAULT_API = "https://api.vendor.example/";

        /// <summary>
        /// Get an API server
        /// </summary>
        /// <returns>The API server url</returns>
        public static String GetAPIServer()
        {
            try
            {
                // APIServers always returns at least one entry, so the empty branch only matters
                // if that list changes.
                List<APIServer> serverList = Config.APIServers;
                // If their were no servers in the list from the registry, return the default
                if (serverList.Count < 1)
                {
                    return DEFAULT_API;
                }
                // If they only provided one server, return that one
                if (serverList.Count == 1)
                {
                    return serverList[0].name;
                }
                // Otherwise, we have to select a server from the returned list
                if (serverList.Count > 1)
                {
                    // Reduce our list of servers to only the servers with the lowest cost
                    int low = serverList.Min(x => x.cost);
                    serverList = serverList.FindAll(x => x.cost == low).ToList();
                    // Generate a pseudo-random number.
                    // This isn't cryptographically proper RNG, because we don't need that much randomness,
                    // and we do not need random servers to always be picked when we retry downloads.
                    Random rnd = new Random();
                    int randomChance = rnd.Next(serverList.Count);

                    return serverList[randomChance].name;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached only when selection throws.
            return DEFAULT_API;
        }
    }
}

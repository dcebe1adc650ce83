/*
 * Holds process wrappers in a thread-safe dictionary keyed by ProcessStatusResponse.ProcessKey, so
 * a process is registered once and looked up by that key later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.NativeWin32;

namespace TeamsSbaConfig.Util
{
    public class ProcessTracker
    {
        private ConcurrentDictionary<string, ProcessWrapper> _processDict;

        public ProcessTracker()
        {
            _processDict = new ConcurrentDictionary<string, ProcessWrapper>();
        }

        public void AddEntry(ProcessWrapper processWrapper)
        {
            // A null wrapper, a null status response or an empty key all raise the same
            // ArgumentNullException. A key that already exists makes TryAdd fail and raises
            // InvalidOperationException, so keys must be unique.
            if (processWrapper == null || processWrapper.ProcessStatusResponse == null || string.IsNullOrEmpty(processWrapper.ProcessStatusResponse.ProcessKey))
            {
                throw new System.ArgumentNullException("ProcessKey");
            }

            string stringKey = processWrapper.ProcessStatusResponse.ProcessKey;
            
            if (!_processDict.TryAdd(stringKey, processWrapper))
            {
                throw new InvalidOperationException("Failed to add GUID key");
            }
        }

        public ProcessWrapper GetEntry(string key)
        {
            ProcessWrapper processWrapper;
            // A missing key throws KeyNotFoundException instead of returning null.
            if (!_processDict.TryGetValue(key, out processWrapper))
            {
                throw new KeyNotFoundException();
            }

            return processWrapper;
        }
    }
}

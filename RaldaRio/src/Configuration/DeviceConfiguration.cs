/*
 * Base for device configuration objects that map non-public, attributed properties to DFS group
 * and index keys by reflection, and read or write them through a CommandManager. The group
 * constructor registers each property under its four-digit Index. The other constructor registers
 * one list-valued property under "0000" and works with whatever parameters the caller names. Read
 * and Write enqueue a command and block the calling thread on an AutoResetEvent until Callback
 * handles the device response, fills the properties and the Current snapshot, and signals the
 * event. Write sends only values that are not null and differ from Current at the same position,
 * so a Read must come first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading;

using RBA_SDK;

using RaldaRio.Commands;

namespace RaldaRio.Configuration
{
    public abstract class DeviceConfiguration
    {
        /// <summary>
        /// True for the list form. It decides which Read overload is allowed and how Update, Write
        /// and Callback move values.
        /// </summary>
        private bool _isDFSItem;
        /// <summary>
        /// Exists only while a Read or Write is waiting; Callback signals it.
        /// </summary>
        private AutoResetEvent _waitForCompletion;
        /// <summary>
        /// Keyed by four-digit index string, such as "0001", and holds only the properties allowed
        /// by the RBA version.
        /// </summary>
        private Dictionary<string, Property> _properties;
        private string _rbaVersion;

        public string DFSGroup { get; private set; }
        /// <summary>
        /// Snapshot of the last read response, in response order. It is null until a Read
        /// completes, and Write indexes it by position.
        /// </summary>
        public ReadOnlyCollection<ReadOnlyDFSParameter> Current { get; private set; }


        /// <summary>
        /// List form: DFSGroup stays empty and every qualifying property goes under key "0000", so
        /// a second qualifying property would make Add throw.
        /// </summary>
        public DeviceConfiguration(string rbaVersion)
        {
            _rbaVersion = rbaVersion;

            DFSGroup = "";
            _isDFSItem = true;

            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic);
            _properties = new Dictionary<string, Property>(properties.Length);
            foreach (PropertyInfo property in properties)
            {
                Attribute attribute = property.GetCustomAttribute(typeof(DFSAttribute));

                // Plain string comparison, not numeric: "22.02" against MinRBA "22.02" gives 0 and
                // keeps the property, while "21.99" gives a negative result and skips it. A
                // property without the attribute makes the cast yield null, and reading MinRBA
                // then throws.
                if (_rbaVersion.CompareTo(((DFSAttribute)attribute).MinRBA) < 0)
                    continue;

                _properties.Add("0000", new Property {
                    Name = property.Name,
                    Getter = property.GetGetMethod(true),
                    Setter = property.GetSetMethod(true),
                    });
            }

        }
        public DeviceConfiguration(int dfs, string rbaVersion)
        {
            _rbaVersion = rbaVersion;

            // Group 2 becomes "0002", the same padded form Callback gives to returned group
            // numbers.
            DFSGroup = dfs.ToString("D4");
            _isDFSItem = false;

            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic);
            _properties = new Dictionary<string, Property>(properties.Length);
            foreach (PropertyInfo property in properties)
            {
                string index = null;
                string description = null;
                Attribute attribute = property.GetCustomAttribute(typeof(DFSAttribute));

                if (_rbaVersion.CompareTo(((DFSAttribute)attribute).MinRBA) < 0)
                    continue;
                else
                {
                    // Index 12 becomes "0012". Two properties with the same Index would make Add
                    // throw.
                    index = ((DFSAttribute)attribute).Index.ToString("D4");
                    description = ((DFSAttribute)attribute).Description;
                }

                _properties.Add(index, new Property {
                    Name = property.Name,
                    Description = description,
                    Getter = property.GetGetMethod(true),
                    Setter = property.GetSetMethod(true),
                    });
            }
        }

        /// <summary>
        /// List form only: reads exactly the parameters given, and the response replaces both the
        /// list property and Current.
        /// </summary>
        public void Read(CommandManager commandManager, List<DFSParameter> dfsParameters)
        {
            if (!_isDFSItem)
            {
                throw new InvalidOperationException("Only 'DFS_Item' supports 'Read(CommandManager, List<DFSParameter>)'.");
            }

            ConfigurationRead commandConfigurationRead = new ConfigurationRead(dfsParameters);

            commandConfigurationRead.Callback = Callback;

            // The event is created before enqueueing because Callback sets it when the response
            // arrives. WaitOne has no timeout, so the caller blocks until then.
            using (_waitForCompletion = new AutoResetEvent(false))
            {
                commandManager.EnqueueRequest(commandConfigurationRead);
                _waitForCompletion.WaitOne();
            }
            _waitForCompletion = null;
        }

        /// <summary>
        /// Group form: requests every registered index of this group, in dictionary order.
        /// </summary>
        public void Read(CommandManager commandManager)
        {
            if (_isDFSItem)
            {
                throw new InvalidOperationException("'DFS_Item' does not support 'Read(CommandManager)'.");
            }

            List<DFSParameter> dfsParameters = new List<DFSParameter>(_properties.Count);
            foreach (string index in _properties.Keys)
            {
                dfsParameters.Add(new DFSParameter { Group = DFSGroup, Index = index });
            }

            ConfigurationRead commandConfigurationRead = new ConfigurationRead(dfsParameters);

            commandConfigurationRead.Callback = Callback;

            using (_waitForCompletion = new AutoResetEvent(false))
            {
                commandManager.EnqueueRequest(commandConfigurationRead);
                _waitForCompletion.WaitOne();
            }
            _waitForCompletion = null;
        }

        /// <summary>
        /// Applies values without contacting the device. In group form each index must be
        /// registered and each value passes its property setter; a rejected value surfaces wrapped
        /// by reflection.
        /// </summary>
        public void Update(List<DFSParameter> dfsParameters)
        {
            if (_isDFSItem)
            {
                SetProperty(dfsParameters);
            }
            else
            {
                foreach (DFSParameter dfsParameter in dfsParameters)
                {
                    SetProperty(dfsParameter.Index, dfsParameter.Value);
                }
            }
        }

        public void Write(CommandManager commandManager, Boolean readAfterWrite = true)
        {
            List<DFSParameter> dfsParameters = null;
            if (_isDFSItem)
            {
                // Sends the list held by the property, so its order must match Current.
                dfsParameters = (List<DFSParameter>)GetProperty("0000");
            }
            else
            {
                dfsParameters = new List<DFSParameter>(_properties.Count);
                foreach (KeyValuePair<string,Property> property in _properties)
                {
                    dfsParameters.Add(new DFSParameter {
                        Group = DFSGroup,
                        Index = property.Key,
                        Value = (String)GetProperty(property.Key),
                        });
                }
            }

            List<DFSParameter> outOfSync = new List<DFSParameter>();

            for ( int i = 0; i < dfsParameters.Count; i++ )
            {
                // Entries are paired with Current by position. If indexes 0001 and 0002 were read
                // and only 0002 changed, only that entry is sent.
                if ( dfsParameters[i].Value == null || dfsParameters[i].Value.Equals( Current[i].Value ) )
                    continue;

                outOfSync.Add( dfsParameters[i] );
            }
            // When nothing changed, no command is sent and no re-read happens, so Current stays as
            // it was.
            if (outOfSync.Count > 0)
            {
                ConfigurationWrite commandConfigurationWrite;

                commandConfigurationWrite = new ConfigurationWrite(outOfSync);

                commandConfigurationWrite.Callback = Callback;

                using (_waitForCompletion = new AutoResetEvent(false))
                {
                    commandManager.EnqueueRequest(commandConfigurationWrite);
                    _waitForCompletion.WaitOne();
                }
                _waitForCompletion = null;

                // The re-read refreshes Current so the next Write compares against the device's
                // values.
                if (readAfterWrite)
                {
                    if (_isDFSItem)
                    {
                        Read(commandManager, dfsParameters);
                    }
                    else
                    {
                        Read(commandManager);
                    }
                }
            }
        }


        /// <summary>
        /// Runs for both directions of a command. Outgoing commands return before the try block, so
        /// the event is signalled only for responses, and the finally block signals it even when
        /// parsing throws.
        /// </summary>
        private void Callback(Object command)
        {
            Command commandObj = command as Command;
            if (commandObj.FromTo == CommandDirection.ToDevice)
                return;

            try
            {
            if (commandObj is ConfigurationRead)
            {
                List<ReadOnlyDFSParameter> dfsParametersBuilder = new List<ReadOnlyDFSParameter>(commandObj.ResponseParameterList.Count);
                List<DFSParameter> dfsParameters = new List<DFSParameter>(commandObj.ResponseParameterList.Count);

                DFSParameter dfsParameter = null;

                // Responses are a flat run of GROUP, INDEX, VALUE triples: GROUP starts a new
                // parameter and VALUE completes it. For example, 2, 1, "500" yields group "0002",
                // index "0001" and value "500".
                foreach (CommandParameter commandParameter in commandObj.ResponseParameterList)
                {
                    switch ((PARAMETER_ID)commandParameter.ParameterId)
                    {
                        case PARAMETER_ID.DFS_GROUP:
                            dfsParameter = new DFSParameter();
                            dfsParameter.Group = Int32.Parse(commandParameter.Value).ToString("D4");
                            break;

                        case PARAMETER_ID.DFS_INDEX:
                            string index = Int32.Parse(commandParameter.Value).ToString("D4");
                            dfsParameter.Index = index;
                            // In group form the returned index must be a registered key. An
                            // unknown index throws KeyNotFoundException.
                            dfsParameter.Name = _isDFSItem ? "" : _properties[index].Name;
                            dfsParameter.Description = _isDFSItem ? "" : _properties[index].Description;
                            break;

                        case PARAMETER_ID.DFS_VALUE_STRING:
                            dfsParameter.Value = commandParameter.Value;

                            dfsParameters.Add(dfsParameter);
                            dfsParametersBuilder.Add(new ReadOnlyDFSParameter(dfsParameter));

                            if (!_isDFSItem)
                            {
                                // Each value goes through its setter, so a device value that fails
                                // validation throws, ends parsing and leaves Current unchanged.
                                SetProperty(dfsParameter.Index, dfsParameter.Value);
                            }
                            break;
                    }
                }

                // The list form replaces its property with all parsed parameters at once.
                if (_isDFSItem)
                {
                    SetProperty(dfsParameters);
                }

                Current = new ReadOnlyCollection<ReadOnlyDFSParameter>(dfsParametersBuilder);
            }
            }
            finally
            {
                _waitForCompletion.Set();
            }
        }

        private Object GetProperty(String DFSIndex)
        {
            // An unregistered index throws KeyNotFoundException.
            return _properties[DFSIndex].Getter.Invoke(this, null);
        }

        private void SetProperty(String DFSIndex, String value)
        {
            _properties[DFSIndex].Setter.Invoke(this, new object[] { value });
        }

        private void SetProperty(List<DFSParameter> dfsParameters)
        {
            // The list form's single registered property receives the whole list.
            _properties["0000"].Setter.Invoke(this, new object[] { dfsParameters });
        }

        /// <summary>
        /// An empty string returns true, since the loop never runs.
        /// </summary>
        protected static Boolean IsAllDigits(string value)
        {
            foreach (char c in value)
            {
                if (!Char.IsDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Name and Description fill the matching DFSParameter fields in group responses.
        /// Description stays null for the list form's entry.
        /// </summary>
        private class Property
        {
            public String Name;
            public String Description;
            public MethodInfo Getter;
            public MethodInfo Setter;
        }
    }
}

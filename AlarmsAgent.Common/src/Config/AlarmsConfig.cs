/*
 * Defines the object shape that XmlSerializer reads from and writes to an alarms XML document. The
 * root element `alarms`, in no namespace, holds up to four sections. Each section is a class with
 * its own isOn flag and its settings. Repeated children sit inside wrapper elements whose item
 * names come from the XmlArrayItem attributes. Element names follow the property names exactly and
 * are case-sensitive, so renaming a property changes the file format. An element missing from the
 * file leaves its property at the type default: null for sections, arrays and strings, 0 for
 * numbers and false for isOn.
 */
using RestModel.Model;
using System.Xml.Serialization;

namespace AlarmsAgent.Common.Config
{
    /// <summary>
    /// Root type. A document whose top element is not `alarms` makes Deserialize throw
    /// InvalidOperationException.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false, ElementName = "alarms")]
    public class AlarmsConfig
    {

        private alarmsServices servicesField;

        private alarmsEventViewerPastHours eventViewerPastHoursField;

        private alarmsEventViewer eventViewerField;

        private alarmsPerformanceCounters performanceCountersField;

        /// <summary>
        /// Reads the `services` child element. It is null when the file has none, so a section must
        /// be null-checked before its isOn is read.
        /// </summary>
        public alarmsServices services
        {
            get
            {
                return this.servicesField;
            }
            set
            {
                this.servicesField = value;
            }
        }

        /// <summary>
        /// eventViewerPastHours and eventViewer are separate elements with different classes,
        /// although both carry eventTypesList, eventLevel and ignoreList.
        /// </summary>
        public alarmsEventViewerPastHours eventViewerPastHours
        {
            get
            {
                return this.eventViewerPastHoursField;
            }
            set
            {
                this.eventViewerPastHoursField = value;
            }
        }

        public alarmsEventViewer eventViewer
        {
            get
            {
                return this.eventViewerField;
            }
            set
            {
                this.eventViewerField = value;
            }
        }

        public alarmsPerformanceCounters performanceCounters
        {
            get
            {
                return this.performanceCountersField;
            }
            set
            {
                this.performanceCountersField = value;
            }
        }
    }

    /// <summary>
    /// Contents of `services`: a per-name severity table, a fallback severity, a list of names and
    /// an interval.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsServices
    {

        /// <summary>
        /// Serialized as
        /// `&lt;severityList&gt;&lt;service&gt;...&lt;/service&gt;&lt;/severityList&gt;`, with each
        /// item holding `name` and `severity` child elements.
        /// </summary>
        private alarmsServicesService[] severityListField;

        private ESeverityType defaultSeverityField;

        private string[] servicesWhiteListField;

        private int checkIntervalSecondsField;

        private bool isOnField;

        /// <summary>
        /// An absent `isOn` element reads as false.
        /// </summary>
        public bool isOn
        {
            get
            {
                return this.isOnField;
            }
            set
            {
                this.isOnField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("service", IsNullable = false)]
        public alarmsServicesService[] severityList
        {
            get
            {
                return this.severityListField;
            }
            set
            {
                this.severityListField = value;
            }
        }

        /// <summary>
        /// ESeverityType values are read by member name, so a name the enum lacks makes Deserialize
        /// throw InvalidOperationException. An absent element leaves default(ESeverityType).
        /// </summary>
        public ESeverityType defaultSeverity
        {
            get
            {
                return this.defaultSeverityField;
            }
            set
            {
                this.defaultSeverityField = value;
            }
        }

        /// <summary>
        /// Uses the same item name `service` as severityList, but here each item is plain text. For
        /// example,
        /// `&lt;servicesWhiteList&gt;&lt;service&gt;X&lt;/service&gt;&lt;/servicesWhiteList&gt;`
        /// gives a one-element array.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("service", IsNullable = false)]
        public string[] servicesWhiteList
        {
            get
            {
                return this.servicesWhiteListField;
            }
            set
            {
                this.servicesWhiteListField = value;
            }
        }

        /// <summary>
        /// A plain int with no range check here. An absent element gives 0.
        /// </summary>
        public int checkIntervalSeconds
        {
            get
            {
                return this.checkIntervalSecondsField;
            }
            set
            {
                this.checkIntervalSecondsField = value;
            }
        }
    }

    /// <summary>
    /// One row of severityList. Nothing in this type stops two rows from sharing a name.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsServicesService
    {

        private string nameField;

        private ESeverityType severityField;

        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        public ESeverityType severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }
    }

    /// <summary>
    /// Has the same event-filter fields as alarmsEventViewer, plus pastHours (a long) and
    /// pollingIntervalSeconds in place of maxResponseSize.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsEventViewerPastHours
    {

        private string[] eventTypesListField;

        /// <summary>
        /// Kept as free text rather than an enum, so any value deserializes without error.
        /// </summary>
        private string eventLevelField;

        /// <summary>
        /// Shares its item type and the element name `eventLogSupressItem` with
        /// alarmsEventViewer.ignoreList. The XML must use that exact element name.
        /// </summary>
        private alarmsEventViewerEventLogSupressItem[] ignoreListField;

        private long pastHoursField;

        private int pollingIntervalSecondsField;

        private bool isOnField;

        public bool isOn
        {
            get
            {
                return this.isOnField;
            }
            set
            {
                this.isOnField = value;
            }
        }

        /// <summary>
        /// Each `&lt;type&gt;` child becomes one string. An empty `&lt;eventTypesList/&gt;` gives
        /// an empty array, while a missing element leaves null.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("type", IsNullable = false)]
        public string[] eventTypesList
        {
            get
            {
                return this.eventTypesListField;
            }
            set
            {
                this.eventTypesListField = value;
            }
        }

        public string eventLevel
        {
            get
            {
                return this.eventLevelField;
            }
            set
            {
                this.eventLevelField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("eventLogSupressItem", IsNullable = false)]
        public alarmsEventViewerEventLogSupressItem[] ignoreList
        {
            get
            {
                return this.ignoreListField;
            }
            set
            {
                this.ignoreListField = value;
            }
        }

        /// <summary>
        /// Declared as long, unlike the int interval fields, so values above Int32.MaxValue read
        /// without overflow.
        /// </summary>
        public long pastHours
        {
            get
            {
                return this.pastHoursField;
            }
            set
            {
                this.pastHoursField = value;
            }
        }

        public int pollingIntervalSeconds
        {
            get
            {
                return this.pollingIntervalSecondsField;
            }
            set
            {
                this.pollingIntervalSecondsField = value;
            }
        }
    }

    /// <summary>
    /// Contents of the `eventViewer` element.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsEventViewer
    {

        private string[] eventTypesListField;

        private string eventLevelField;

        private alarmsEventViewerEventLogSupressItem[] ignoreListField;

        /// <summary>
        /// An int with no bounds here. It is 0 when the element is absent.
        /// </summary>
        private int maxResponseSizeField;

        private bool isOnField;

        public bool isOn
        {
            get
            {
                return this.isOnField;
            }
            set
            {
                this.isOnField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("type", IsNullable = false)]
        public string[] eventTypesList
        {
            get
            {
                return this.eventTypesListField;
            }
            set
            {
                this.eventTypesListField = value;
            }
        }

        public string eventLevel
        {
            get
            {
                return this.eventLevelField;
            }
            set
            {
                this.eventLevelField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("eventLogSupressItem", IsNullable = false)]
        public alarmsEventViewerEventLogSupressItem[] ignoreList
        {
            get
            {
                return this.ignoreListField;
            }
            set
            {
                this.ignoreListField = value;
            }
        }

        public int maxResponseSize
        {
            get
            {
                return this.maxResponseSizeField;
            }
            set
            {
                this.maxResponseSizeField = value;
            }
        }
    }

    /// <summary>
    /// Pairs an int eventId with a source string. An absent eventId reads as 0 and an absent source
    /// as null.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsEventViewerEventLogSupressItem
    {

        private int eventIdField;

        private string sourceField;

        public int eventId
        {
            get
            {
                return this.eventIdField;
            }
            set
            {
                this.eventIdField = value;
            }
        }

        public string source
        {
            get
            {
                return this.sourceField;
            }
            set
            {
                this.sourceField = value;
            }
        }
    }

    /// <summary>
    /// Contents of `performanceCounters`: the list of counter entries plus two section-level
    /// numbers.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsPerformanceCounters
    {

        private alarmsPerformanceCountersPerformanceCounter[] performanceCountersListField;

        private int sampleIntervalSecondsField;

        /// <summary>
        /// A double, so fractional values such as 2.5 deserialize. XmlSerializer expects
        /// invariant-culture text with a dot as the decimal separator.
        /// </summary>
        private double turnOffAlarmOffsetPercentField;

        private bool isOnField;

        public bool isOn
        {
            get
            {
                return this.isOnField;
            }
            set
            {
                this.isOnField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("performanceCounter", IsNullable = false)]
        public alarmsPerformanceCountersPerformanceCounter[] performanceCountersList
        {
            get
            {
                return this.performanceCountersListField;
            }
            set
            {
                this.performanceCountersListField = value;
            }
        }

        public int sampleIntervalSeconds
        {
            get
            {
                return this.sampleIntervalSecondsField;
            }
            set
            {
                this.sampleIntervalSecondsField = value;
            }
        }

        public double turnOffAlarmOffsetPercent
        {
            get
            {
                return this.turnOffAlarmOffsetPercentField;
            }
            set
            {
                this.turnOffAlarmOffsetPercentField = value;
            }
        }
    }

    /// <summary>
    /// One counter entry, with identifying strings, a threshold table, a comparison mode and
    /// sampling numbers.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class alarmsPerformanceCountersPerformanceCounter
    {

        /// <summary>
        /// An int id read from the file. Nothing here enforces that ids are unique across the list.
        /// </summary>
        private int idField;

        private string categoryNameField;

        private string counterNameField;

        private string instanceNameField;

        /// <summary>
        /// Filled from `&lt;thresholdAndSeverityList&gt;&lt;thresholdAndSeverity&gt;...` items, and
        /// the array keeps the order the items have in the file.
        /// </summary>
        private ThresholdAndSeverity[] thresholdAndSeverityListField;

        private EAlertWhen alertWhenField;

        private int waitInternalSampleMilisecondsField;

        private int numOfSamplesField;

        private string typeField;

        private bool useCounterDescField;

        public int id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        public string categoryName
        {
            get
            {
                return this.categoryNameField;
            }
            set
            {
                this.categoryNameField = value;
            }
        }

        public string counterName
        {
            get
            {
                return this.counterNameField;
            }
            set
            {
                this.counterNameField = value;
            }
        }

        public string instanceName
        {
            get
            {
                return this.instanceNameField;
            }
            set
            {
                this.instanceNameField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("thresholdAndSeverity", IsNullable = false)]
        public ThresholdAndSeverity[] thresholdAndSeverityList
        {
            get
            {
                return this.thresholdAndSeverityListField;
            }
            set
            {
                this.thresholdAndSeverityListField = value;
            }
        }

        /// <summary>
        /// Read by EAlertWhen member name, for example
        /// `&lt;alertWhen&gt;SmallerThanThreshold&lt;/alertWhen&gt;`.
        /// </summary>
        public EAlertWhen alertWhen
        {
            get
            {
                return this.alertWhenField;
            }
            set
            {
                this.alertWhenField = value;
            }
        }

        public int waitInternalSampleMiliseconds
        {
            get
            {
                return this.waitInternalSampleMilisecondsField;
            }
            set
            {
                this.waitInternalSampleMilisecondsField = value;
            }
        }

        public int numOfSamples
        {
            get
            {
                return this.numOfSamplesField;
            }
            set
            {
                this.numOfSamplesField = value;
            }
        }

        /// <summary>
        /// Free text rather than an enum, so any value is accepted when reading.
        /// </summary>
        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        /// <summary>
        /// An absent `useCounterDesc` element reads as false.
        /// </summary>
        public bool useCounterDesc
        {
            get
            {
                return this.useCounterDescField;
            }
            set
            {
                this.useCounterDescField = value;
            }
        }
    }

    /// <summary>
    /// XmlSerializer stores enum members by name, so renaming or removing a member breaks existing
    /// files. An absent value reads as BiggerThanThreshold.
    /// </summary>
    public enum EAlertWhen
    {
        BiggerThanThreshold,
        SmallerThanThreshold,
        NoMatter
    }

    /// <summary>
    /// Also carries XmlRoot, so a lone `thresholdAndSeverity` element can be read by its own
    /// XmlSerializer as well as appearing inside a counter's list.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false, ElementName = "thresholdAndSeverity")]
    public class ThresholdAndSeverity
    {

        /// <summary>
        /// A float, so a threshold like 85.5 reads directly. The value has single precision, so
        /// 0.1, for example, is stored approximately.
        /// </summary>
        private float thresholdField;

        private ESeverityType severityField;

        public float threshold
        {
            get
            {
                return this.thresholdField;
            }
            set
            {
                this.thresholdField = value;
            }
        }

        public ESeverityType severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }
    }

}

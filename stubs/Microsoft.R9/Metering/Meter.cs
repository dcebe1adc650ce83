// Stand-in for Microsoft.R9.Extensions.Metering (R9): dimensioned counters and histograms, handed on to System.Diagnostics.Metrics.
using System;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Microsoft.R9.Extensions.Metering
{
    public interface ICounter0D
    {
        void Add(long value);
    }

    public interface ICounter3D
    {
        void Add(long value, string dimension1, string dimension2, string dimension3);
    }

    public interface ICounter4D
    {
        void Add(long value, string dimension1, string dimension2, string dimension3, string dimension4);
    }

    public interface IHistogram3D
    {
        void Record(long value, string dimension1, string dimension2, string dimension3);
    }

    public interface IHistogram4D
    {
        void Record(long value, string dimension1, string dimension2, string dimension3, string dimension4);
    }

    public interface IHistogram10D
    {
        void Record(long value, string dimension1, string dimension2, string dimension3, string dimension4, string dimension5,
            string dimension6, string dimension7, string dimension8, string dimension9, string dimension10);
    }

    /// <summary>Creates metrics; each dimension name becomes the tag name of the matching value.</summary>
    public interface IMeter
    {
        ICounter0D CreateCounter0D(string name);

        ICounter3D CreateCounter3D(string name, string dimension1, string dimension2, string dimension3);

        ICounter4D CreateCounter4D(string name, string dimension1, string dimension2, string dimension3, string dimension4);

        IHistogram3D CreateHistogram3D(string name, string dimension1, string dimension2, string dimension3);

        IHistogram4D CreateHistogram4D(string name, string dimension1, string dimension2, string dimension3, string dimension4);

        IHistogram10D CreateHistogram10D(string name, string dimension1, string dimension2, string dimension3, string dimension4, string dimension5,
            string dimension6, string dimension7, string dimension8, string dimension9, string dimension10);
    }

    /// <summary>
    /// An <see cref="IMeter"/> over a <see cref="System.Diagnostics.Metrics.Meter"/>: metrics are published as
    /// <see cref="Counter{T}"/> and <see cref="Histogram{T}"/> instruments that a MeterListener or an exporter reads.
    /// </summary>
    public sealed class Meter : IMeter, IDisposable
    {
        private readonly System.Diagnostics.Metrics.Meter _meter;

        public Meter(string name)
        {
            _meter = new System.Diagnostics.Metrics.Meter(name);
        }

        public ICounter0D CreateCounter0D(string name) => new Counter(_meter.CreateCounter<long>(name));

        public ICounter3D CreateCounter3D(string name, string dimension1, string dimension2, string dimension3)
            => new Counter(_meter.CreateCounter<long>(name), dimension1, dimension2, dimension3);

        public ICounter4D CreateCounter4D(string name, string dimension1, string dimension2, string dimension3, string dimension4)
            => new Counter(_meter.CreateCounter<long>(name), dimension1, dimension2, dimension3, dimension4);

        public IHistogram3D CreateHistogram3D(string name, string dimension1, string dimension2, string dimension3)
            => new Histogram(_meter.CreateHistogram<long>(name), dimension1, dimension2, dimension3);

        public IHistogram4D CreateHistogram4D(string name, string dimension1, string dimension2, string dimension3, string dimension4)
            => new Histogram(_meter.CreateHistogram<long>(name), dimension1, dimension2, dimension3, dimension4);

        public IHistogram10D CreateHistogram10D(string name, string dimension1, string dimension2, string dimension3, string dimension4, string dimension5,
            string dimension6, string dimension7, string dimension8, string dimension9, string dimension10)
            => new Histogram(_meter.CreateHistogram<long>(name), dimension1, dimension2, dimension3, dimension4, dimension5,
                dimension6, dimension7, dimension8, dimension9, dimension10);

        public void Dispose()
        {
            _meter.Dispose();
        }

        private static TagList Tags(string[] names, string[] values)
        {
            var tags = new TagList();
            for (int i = 0; i < names.Length; i++)
            {
                tags.Add(names[i], values[i]);
            }
            return tags;
        }

        private sealed class Counter : ICounter0D, ICounter3D, ICounter4D
        {
            private readonly Counter<long> _counter;
            private readonly string[] _dimensions;

            public Counter(Counter<long> counter, params string[] dimensions)
            {
                _counter = counter;
                _dimensions = dimensions;
            }

            public void Add(long value) => _counter.Add(value);

            public void Add(long value, string dimension1, string dimension2, string dimension3)
                => _counter.Add(value, Tags(_dimensions, new[] { dimension1, dimension2, dimension3 }));

            public void Add(long value, string dimension1, string dimension2, string dimension3, string dimension4)
                => _counter.Add(value, Tags(_dimensions, new[] { dimension1, dimension2, dimension3, dimension4 }));
        }

        private sealed class Histogram : IHistogram3D, IHistogram4D, IHistogram10D
        {
            private readonly Histogram<long> _histogram;
            private readonly string[] _dimensions;

            public Histogram(Histogram<long> histogram, params string[] dimensions)
            {
                _histogram = histogram;
                _dimensions = dimensions;
            }

            public void Record(long value, string dimension1, string dimension2, string dimension3)
                => _histogram.Record(value, Tags(_dimensions, new[] { dimension1, dimension2, dimension3 }));

            public void Record(long value, string dimension1, string dimension2, string dimension3, string dimension4)
                => _histogram.Record(value, Tags(_dimensions, new[] { dimension1, dimension2, dimension3, dimension4 }));

            public void Record(long value, string dimension1, string dimension2, string dimension3, string dimension4, string dimension5,
                string dimension6, string dimension7, string dimension8, string dimension9, string dimension10)
                => _histogram.Record(value, Tags(_dimensions, new[] { dimension1, dimension2, dimension3, dimension4, dimension5,
                    dimension6, dimension7, dimension8, dimension9, dimension10 }));
        }
    }
}

/*
 * Packs two values into one int. The request id fills bits 0 to 22, the forwarder instance id
 * fills bits 23 to 30, and the sign bit is always cleared.
 */
using Microsoft.R9.Extensions.Diagnostics;

namespace Common.Model
{
    public struct ForwarderRequestId
    {
        private const int _forwarderInstanceIdOffset = 23;
        private const int _forwarderInstanceIdMask = 0b1111_1111 << _forwarderInstanceIdOffset;
        private const int _forwarderMaxNumber = 255; //2^8 -1

        private const int _requestIdMask = 0b111_1111_1111_1111_1111_1111;
        private const int _forwarderRequestIdMask = 0b111_1111_1111_1111_1111_1111_1111_1111;
        
        private int _rawId;

        public ForwarderRequestId(int id)
        {
            _rawId = 0;
            Id = id;
        }

        public ForwarderRequestId(int id, int forwarderInstanceId)
        {
            // Only values up to 255 fit in the 8 instance bits.
            if (forwarderInstanceId > _forwarderMaxNumber) 
            { 
                Throws.ArgumentException(nameof(forwarderInstanceId), $"Unable create ForwarderRequestId for forwarder N{forwarderInstanceId}, limitation is {_forwarderMaxNumber}");
            }

            _rawId = 0;
            // Id must be set first, because its setter overwrites all 31 bits and would erase an
            // instance id assigned earlier.
            Id = id;
            ForwarderInstanceId = forwarderInstanceId;
        }

        public override string ToString() => _rawId.ToString();
        
        /// <summary>
        /// The getter returns the whole packed value, instance bits included. For example, id 5
        /// with instance 2 reads back as 5 | (2 &lt;&lt; 23) = 16777221.
        /// </summary>
        public int Id
        {
            get => _rawId;
            set => _rawId = (value & _forwarderRequestIdMask);
        }

        public int ForwarderInstanceId
        {
            get => (_rawId & _forwarderInstanceIdMask) >> _forwarderInstanceIdOffset;
            // The low 23 bits are kept, and the new instance id is shifted into bits 23 to 30.
            set => _rawId = _rawId & _requestIdMask | value << _forwarderInstanceIdOffset & _forwarderInstanceIdMask;
        }

        public static int HighestAllowedInstanceId() => _forwarderMaxNumber;
    }
}

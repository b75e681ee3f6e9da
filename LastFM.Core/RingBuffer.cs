using System;

namespace LastFM.Core
{
    public class RingBuffer
    {
        private byte[] buffer;
        private int dataOffset;
        private int load;

        private object lockObject = new object();

        public RingBuffer(int size)
        {
            // target size
            this.buffer = new byte[size];
            this.dataOffset = 0;
            this.load = 0;
        }

        // number of bytes in buffer
        public int Load
        {
            get
            {
                lock (lockObject)
                {
                    return this.load;
                }
            }
        }

        public int LoadPercentage
        {
            get
            {
                lock (lockObject)
                {
                    return (this.load * 100) / this.buffer.Length;
                }
            }
        }

        // number of free bytes in buffer
        public int FreeSpace
        {
            get
            {
                lock (lockObject)
                {
                    return (this.buffer.Length - this.load);
                }
            }
        }

        public int Capacity
        {
            get
            {
                lock (lockObject)
                {
                    return this.buffer.Length;
                }
                
            }
        }

        // Put some data in the buffer if there is room, wait up to timeout ms
        public bool Put(byte[] data, int offset, int size, int timeout)
        {
            // Record the beginning of our work
            uint start = Helper.GetTickCount();
            int freeSpace;

            // Wait until there is room in the buffer
            uint now;
            while (true)
            {
                now = Helper.GetTickCount();
                // Sample the load of the buffer
                lock (lockObject)
                {
                    freeSpace = (this.buffer.Length - this.load);
                }
                if (freeSpace < size)
                {
                    // Buffer is too full for us to blast data in now
                    if (now - start > timeout)
                    {
                        // We've timed out waiting for room in the buffer
                        return false;
                    }
                }
                else
                {
                    break;
                }
            }

            lock (lockObject)
            {
                // Data is appended behind the data already in the buffer
                int writeOffset = this.buffer.Length == 0 ? 0 : (this.dataOffset + this.load) % this.buffer.Length;
                if (this.buffer.Length - writeOffset < size)
                {
                    // We need to copy in two bits
                    int leftSpace = this.buffer.Length - writeOffset;
                    Array.Copy(data, offset, buffer, writeOffset, leftSpace);
                    // Wrap the buffer
                    int rightSpace = size - leftSpace;
                    Array.Copy(data, offset + leftSpace, buffer, 0, rightSpace);
                }
                else
                {
                    // Straight copy
                    Array.Copy(data, offset, buffer, writeOffset, size);
                }

                // Update the load of the buffer to say we've placed some more data there
                this.load += size;

                // Successful put
                return true;
            }
        }

        // Get some data out of the buffer - returns the amount of data actually yanked
        public int Get(byte[] data, int offset, int size)
        {
            // Work out the amount of data we can actually extract
            int items;
                
            lock (lockObject)
            {
                items = this.load < size ? this.load : size;

                if (this.buffer.Length - this.dataOffset < items)
                { 
                    // We need to copy out in two bits
                    int leftSpace = this.buffer.Length - this.dataOffset;
                    int rightSpace = items - leftSpace;
                    Array.Copy(buffer, this.dataOffset, data, offset, leftSpace);
                    Array.Copy(buffer, 0, data, offset + leftSpace, rightSpace);
                    this.dataOffset = rightSpace;
                }
                else
                {
                    Array.Copy(buffer, this.dataOffset, data, offset, items);
                    this.dataOffset += items;
                    if (this.dataOffset == this.buffer.Length)
                    {
                        this.dataOffset = 0;
                    }
                }

                // Update the load of the buffer to say we've extracted data
                this.load -= items;
            }

            return items;
        }

        public void Clear()
        {
            lock (lockObject)
            {
                this.load = 0;
                this.dataOffset = 0;
            }
        }
    }
}

namespace SeltaRel {
	using System;
	using System.Drawing;

	/// <summary>
	/// Splits a byte stream into frames. Bytes are skipped until the delimiter has been matched,
	/// then copied into the current buffer of a rotating set until that frame is full.
	/// </summary>
	internal class FrameBuffer {
        private object locker;

        private byte[] latest24bppRgbBuffer;
        private byte[] dummyByteBuffer;
        public  FrameBufferParams fbParams;
        private DataBuffer[] frameBuffer;
        private DataBuffer24bppRgbBitmap[] bitmapBuffer;
        private int currentFrameWriteIdx;
        private int latestFrameWrittenIdx;
        private int beingReadFrameIdx;
        private DelimiterDetector delimiterDetector;
        private bool delimiterDetected;
        private bool frameAvailable;

        public FrameBuffer(FrameBufferParams parameters) {
            this.fbParams = parameters;

            if (fbParams.storeAs24bppRgbBitmap) {
                this.bitmapBuffer = new DataBuffer24bppRgbBitmap[fbParams.frameBufferCount];

                for (int k = 0; k < this.fbParams.frameBufferCount; k++){
                    this.bitmapBuffer[k] = new DataBuffer24bppRgbBitmap(fbParams.imageWidth, fbParams.imageHeight);
                }
            } else {
                this.frameBuffer = new DataBuffer[this.fbParams.frameBufferCount];

                for (int x=0; x <this.fbParams.frameBufferCount; x++) {
                    this.frameBuffer[x] = new DataBuffer(this.fbParams.frameLength);
                }
            }

            this.currentFrameWriteIdx = 0;
            this.latestFrameWrittenIdx = 0;
            // -1 means no frame is held by a reader, so the writer may use any slot.
            this.beingReadFrameIdx = -1;
            this.frameAvailable = false;

            this.delimiterDetector = new DelimiterDetector(this.fbParams.delimiter);
            this.delimiterDetected = false;

            locker = new object();

            // One-byte placeholder handed out when no new bitmap frame is ready, so the out
            // parameter is never null.
            dummyByteBuffer = new byte[1];
        }

        public void Test(int testSelector){
            DataBuffer dataBuffer;

            switch(testSelector){
                case 0:
                    dataBuffer = new DataBuffer(6);
                    dataBuffer.Test(0);
                    break;
            }
        } // End UnitTest

        /// <summary>
        /// Returns the newest finished bitmap and marks its slot as being read. The writer then
        /// skips that slot until a later frame is taken.
        /// </summary>
        public bool GetLatest24bppRgbBitmapFrameBuffer(out byte[] latestFrameBuffer) {
            if (AtomicLock(false)) {
                latestFrameBuffer = latest24bppRgbBuffer;
                return true;
            } else {
                latestFrameBuffer = dummyByteBuffer;
                return false;
            }
        }

        /// <summary>
        /// This path takes no lock and never marks a slot as being read, so the writer can
        /// overwrite the returned array later.
        /// </summary>
        public bool GetLastFrameBuffer(out byte[] frameBuffer) {
            if (this.frameAvailable) {
                frameBuffer = this.frameBuffer[latestFrameWrittenIdx].buffer;
                this.frameAvailable = false;
                return true;
            }
            frameBuffer = new byte[1];
            return false;
        } // end GetLastFrameBuffer

        public bool SearchForDelimiter(byte b){
            return this.delimiterDetector.SearchForDelimiter(b);
        } // End SearchForDelimiter

        /// <summary>
        /// Feeds a chunk of raw bytes into the bitmap buffers. One chunk can finish a frame, hold
        /// the next delimiter, and start another frame, so it loops until the chunk is used up.
        /// </summary>
        public void Append24bppRgbBitmap(byte[] sourceArray, int startIndex, int lengthToAppend) {
            int transferred;
            bool anotherIterationRequired;

            int sourceIdx = startIndex;
            int lengthLeft = lengthToAppend;

            do
            {
                anotherIterationRequired = false;

                // If the frame start delimiter has been found,
                // then we actually want to fill both bitmapBuffer[currentFrameWriteIdx] with the new data.
                if (delimiterDetected){
                    // Append returns true only when the last row of the frame is written. The
                    // frame is then published and a new delimiter must be found.
                    if (bitmapBuffer[this.currentFrameWriteIdx].Append(ref sourceArray, sourceIdx, lengthLeft, out transferred)) {
                        AtomicLock(true);
                        this.delimiterDetected = false;

                        // Bytes left after the completed frame go back through the delimiter
                        // search.
                        if (lengthLeft > transferred) {
                            lengthLeft -= transferred;
                            sourceIdx += transferred;
                            anotherIterationRequired = true;
                        }
                    }
                } else {
                // The frame start delimiter has not been found.
                // Search through the buffered data for a frame start delimiter
                    int cachedlengthToAppend = sourceIdx + lengthLeft;
                    int searchIdx;
                    for (searchIdx = sourceIdx ; searchIdx < cachedlengthToAppend; searchIdx++) {
                        if (delimiterDetector.SearchForDelimiter(sourceArray[searchIdx])) {
                            this.delimiterDetected = true;
                            
                            // Data starts on the byte after the last delimiter byte. The delimiter
                            // itself is never stored.
                            sourceIdx = searchIdx = searchIdx+1;
                            lengthLeft = cachedlengthToAppend - sourceIdx;
                            break;
                        }
                    }
                    // Loops again only when a delimiter was found before the end of the chunk. A
                    // partial match left at the end is kept in the detector's state for the next
                    // chunk.
                    if (searchIdx < cachedlengthToAppend){
                        anotherIterationRequired = true;
                    }
                }
            } while(anotherIterationRequired); // Because the delimiter may be split up among samples, we need to check if one was started in the current source buffer and continues on in the next..
        } // End Append24bppRgbBitmap

        /// <summary>
        /// Both publishing a written frame and taking the latest one go through this lock, so the
        /// indexes change together.
        /// </summary>
        private bool AtomicLock(bool setFrameAvailable) {
            lock (locker) {
                if (setFrameAvailable) { // From ImageFrameFiller
                    // Advances to the next slot in the ring, e.g. with 3 buffers: 0, 1, 2, 0.
                    this.latestFrameWrittenIdx = this.currentFrameWriteIdx;
                    this.frameAvailable = true;

                    if (++this.currentFrameWriteIdx == this.fbParams.frameBufferCount) {
                        this.currentFrameWriteIdx = 0;
                    }

                    // Skips the slot a reader currently holds. This needs frameBufferCount of at
                    // least 3: with 2, the slot skipped to is the one just published, which a reader
                    // may take next.
                    if (this.currentFrameWriteIdx == this.beingReadFrameIdx) {
                        if (++ currentFrameWriteIdx == this.fbParams.frameBufferCount) {
                            currentFrameWriteIdx = 0;
                        }
                    }
                    return true;
                } else { // From GetLatestFrameBuffer
                    if (this.frameAvailable) {
                        this.latest24bppRgbBuffer = this.bitmapBuffer[this.latestFrameWrittenIdx].bmapDataBytes;
                        this.beingReadFrameIdx = this.latestFrameWrittenIdx;
                        this.frameAvailable = false;
                        return true;
                    } else {
                        return false;
                    }
                }
            }
        } // end AtomicLock

        /// <summary>
        /// Same delimiter-then-fill flow as Append24bppRgbBitmap for raw byte frames, but the
        /// indexes are updated without the lock.
        /// </summary>
        public void Append(byte[] sourceArray, int startIndex, int lengthToAppend) {
            // Use do loop to handle case where delimiter spans across sourceArray buffer
            int transferred;
            bool anotherIterationRequired;
            int sourceIdx = startIndex;
            int lengthLeft = lengthToAppend;
            do
            {
                anotherIterationRequired = false;

                // If the frame start delimiter has been found,
                // then we actually want to fill frameBuffer[currentFrameWriteIdx] with the new data.
                if (this.delimiterDetected){
                    if (frameBuffer[this.currentFrameWriteIdx].Append(sourceArray, sourceIdx, lengthLeft, out transferred)) {
                        this.latestFrameWrittenIdx = this.currentFrameWriteIdx;
                        this.frameAvailable = true;

                        // Wraps the write slot back to 0 after the last buffer.
                        if (++ this.currentFrameWriteIdx > this.fbParams.frameBufferCount - 1) {
                            this.currentFrameWriteIdx = 0;
                        }
                        this.delimiterDetected = false;
                        if (lengthLeft > transferred) {
                            lengthLeft -= transferred;
                            sourceIdx += transferred;
                            anotherIterationRequired = true;
                        }
                    }
                } else {
                // The frame start delimiter has not been found.
                // Search through the buffered data for a frame start delimiter
                    int cachedlengthToAppend = sourceIdx + lengthLeft;
                    int searchIdx;
                    for (searchIdx = sourceIdx ; searchIdx < cachedlengthToAppend; searchIdx++) {
                        if (this.delimiterDetector.SearchForDelimiter(sourceArray[searchIdx])) {
                            this.delimiterDetected = true;
                            sourceIdx = searchIdx = searchIdx+1;
                            lengthLeft = cachedlengthToAppend - sourceIdx;
                            break;
                        }
                    }
                    if (searchIdx < cachedlengthToAppend){
                        anotherIterationRequired = true;
                    }
                }
            } while(anotherIterationRequired); // Because the delimiter may be split up among samples, we need to check if one was started in the current source buffer and continues on in the next..
        } // End Append

        /// <summary>
        /// Matches the delimiter one byte at a time and keeps its position across calls and across
        /// chunk boundaries.
        /// </summary>
        private class DelimiterDetector {
            private int index;
            private int delimiterMaxIndex;

            public byte[] delimiter { get; set; }

            public DelimiterDetector(byte[] delimiter) {
                this.delimiter = delimiter;
                // Assumes a non-empty delimiter. An empty array makes delimiter[0] throw on the
                // first byte.
                this.delimiterMaxIndex = delimiter.Length - 1;
                this.index = 0;
            } // End DelimiterDetector


            /* 
             * Compares byte b to sequential bytes in delimiter to assert a frame start or end delimiter has been found.
             * @param b the input byte to compare to the delimiter sequence.
             * @return true if the delimiter has been found and completely detected, false otherwise.
             */
            public bool SearchForDelimiter(byte b) {
                bool anotherPassRequired;
                do
                {
                    anotherPassRequired = false;
                    if (b != this.delimiter[this.index]) {
                        // This byte is not consistent with the expected next byte
                        // in the delimiter. If this is the beginning of the delimiter sequence,
                        // return false
                        if (this.index > 0) {
                            this.index = 0;
                            anotherPassRequired = true;
                        } else {
                            return false;
                        }
                    } else {
                        // This byte does match what is expected for the
                        // the delimiter sequence
                        if (this.delimiterMaxIndex == this.index) {
                            this.index = 0;
                            return true;
                        } else {
                            // We found so far the byte matches what is expected,
                            // but we still haven't found the entire delimiter sequence.
                            // Increment this.index and return false to indicate the
                            // delimiter has not been completedly found.
                            this.index++;
                            return false;
                        }
                    }
                }while(anotherPassRequired);
                return false;
            } // End SearchForDelimiter
        }// End DelimiterDetector


        /// <summary>
        /// Expands 8-bit samples into a 24bpp bitmap by writing each input byte into all three
        /// colour bytes. Rows are stride-aligned, so the buffer may be longer than width x 3 per
        /// row.
        /// </summary>
        internal class DataBuffer24bppRgbBitmap {
            /// <summary>
            /// Bitmap geometry is static: it is set by the first instance, and set again by an
            /// instance of another width or height. Instances of the same size share it.
            /// </summary>
            private static BitMapParamsType BitMapParams;
            public  byte[] bmapDataBytes;

            private int appendDataIdx;
            private int row;

            private byte[] sourceArray;
            private int sourceIdx;
            private int transferred;
            private int lengthToAppend;

            internal struct BitMapParamsType {
                public Bitmap bmap;
                public System.Drawing.Imaging.BitmapData bmapData;
                public Point ptTopLeft;
                public Rectangle rectBmap;

                public int stride;
                public int bmapDataBytesArraySize;
                public int width;
                public int height;
                public int pixelCount;
                public bool initialized;
                public int BytesPerPixel;
            }

            static DataBuffer24bppRgbBitmap() {
                DataBuffer24bppRgbBitmap.BitMapParams = new BitMapParamsType();

                DataBuffer24bppRgbBitmap.BitMapParams.BytesPerPixel = 3;
                DataBuffer24bppRgbBitmap.BitMapParams.initialized = false;
            }

            public DataBuffer24bppRgbBitmap(int imageWidth, int imageHeight) {
                if (!BitMapParams.initialized || BitMapParams.width != imageWidth || BitMapParams.height != imageHeight) {
                    DataBuffer24bppRgbBitmap.BitMapParams.bmap  = new Bitmap(imageWidth, imageHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    DataBuffer24bppRgbBitmap.BitMapParams.ptTopLeft = new Point(0,0);
                    DataBuffer24bppRgbBitmap.BitMapParams.rectBmap = new Rectangle(DataBuffer24bppRgbBitmap.BitMapParams.ptTopLeft, DataBuffer24bppRgbBitmap.BitMapParams.bmap.Size);
                    // Locks the bitmap only to learn GDI+'s row stride, then unlocks it at once.
                    // The stride is a multiple of 4 bytes, e.g. width 2592 x 3 = 7776.
                    DataBuffer24bppRgbBitmap.BitMapParams.bmapData = DataBuffer24bppRgbBitmap.BitMapParams.bmap.LockBits(DataBuffer24bppRgbBitmap.BitMapParams.rectBmap, 
                                                                                                                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                                                                                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    DataBuffer24bppRgbBitmap.BitMapParams.stride = DataBuffer24bppRgbBitmap.BitMapParams.bmapData.Stride;
                    DataBuffer24bppRgbBitmap.BitMapParams.bmap.UnlockBits(DataBuffer24bppRgbBitmap.BitMapParams.bmapData);

                    DataBuffer24bppRgbBitmap.BitMapParams.bmapDataBytesArraySize = DataBuffer24bppRgbBitmap.BitMapParams.bmap.Height * DataBuffer24bppRgbBitmap.BitMapParams.stride;
                    DataBuffer24bppRgbBitmap.BitMapParams.width  = imageWidth;
                    DataBuffer24bppRgbBitmap.BitMapParams.height = imageHeight;
                    DataBuffer24bppRgbBitmap.BitMapParams.pixelCount = imageWidth * imageHeight;
                    DataBuffer24bppRgbBitmap.BitMapParams.initialized = true;
                }
                this.bmapDataBytes = new byte[DataBuffer24bppRgbBitmap.BitMapParams.bmapDataBytesArraySize];
                this.appendDataIdx = 0;
                this.row = 0;
            } // End DataBuffer24bppRgbBitmap

            public void Test(int testSelector) {
                switch(testSelector){
                    default:
                    case 0:
                        break;
                }
            }

            /// <summary>
            /// One input byte fills one pixel, so transferred counts input bytes. Returns true once
            /// the last row is written. Leftover input past the frame end is not consumed.
            /// </summary>
            public bool Append(ref byte[] sourceArrayArg, int sourceStartIndexArg, int lengthToAppendArg, out int transferredArg) {
                // This function is unusually structure because it relies on variable incrementing inside a do loop to detect a complete frame.
                // This design decision is a result of problems identified with the instance of this project that was done in Android.
                sourceArray     = sourceArrayArg;
                sourceIdx       = sourceStartIndexArg;
                lengthToAppend  = lengthToAppendArg;
                transferred     = 0;
                int pixelCount;

                // Need to check that appendDataIdx is at the start of a byte, if not write to the end of the previous row.
                int numPixelsInPartialPreviousRow = appendDataIdx % BitMapParams.stride; // This is the number of bytes already written to the end of the previous row
                if (numPixelsInPartialPreviousRow != 0) {
                    pixelCount = BitMapParams.width - numPixelsInPartialPreviousRow/BitMapParams.BytesPerPixel;
                    if (pixelCount <= lengthToAppend) {
                        if (WriteToRow(pixelCount, true)) {
                            transferredArg = transferred;
                            return true;
                        }
                    }else { // Here lengthToAppend < bitMapWidth
                        WriteToRow(lengthToAppend, false);
                        transferredArg = transferred;
                        return false;
                    }
                }
                
                // Writes whole rows while at least a full row of input is left.
                while (lengthToAppend >= BitMapParams.width) {
                    if (WriteToRow(BitMapParams.width, true)) {
                        transferredArg = transferred;
                        return true;
                    }
                }

                // Writes the tail of less than one row. It never finishes a row, so it never
                // completes a frame.
                if (WriteToRow(lengthToAppend, false)){ // This writes the little bit at the end of the write operation.
                    transferredArg = transferred;
                    return true;
                } else {
                    transferredArg = transferred;
                    return false;
                }
            }

            /// <summary>
            /// Copies pixelCount input bytes as grey pixels. Only when writesToEndOfRow is set does
            /// it step to the next stride-aligned row, and the frame completes when row reaches
            /// height.
            /// </summary>
            private bool WriteToRow(int pixelCount, bool writesToEndOfRow) {
                // Zero pixels is treated as a no-op, so an empty tail cannot mark a row done.
                if (pixelCount == 0) { return false; }
                for (int pixelIdx = 0; pixelIdx < pixelCount; pixelIdx++) {
                    bmapDataBytes[appendDataIdx++] = sourceArray[sourceIdx]; // first component of pixel
                    bmapDataBytes[appendDataIdx++] = sourceArray[sourceIdx]; // second component of pixel
                    bmapDataBytes[appendDataIdx++] = sourceArray[sourceIdx++]; // last component of pixel
                }
                transferred += pixelCount;
                lengthToAppend -= pixelCount;

                // This is a little confusing, but it works.
                if (writesToEndOfRow) {
                    row++;
                    if (row == BitMapParams.height){
                        appendDataIdx = 0;
                        row = 0;
                        return true;
                    } else {
                        appendDataIdx = row * BitMapParams.stride;
                        return false;
                    }
                } else {
                    return false;
                }
            }
        }// End DataBuffer24bppRgbBitmap

        /// <summary>
        /// A fixed-length byte frame filled in pieces. It reports full once bufferLen bytes have
        /// arrived.
        /// </summary>
        internal class DataBuffer {
            public byte[] buffer;
            public  int bufferLen;

            private int appendIdx;

            public DataBuffer(int bufferLength) {
                this.bufferLen	 = bufferLength;
                this.buffer  = new byte[this.bufferLen];
                this.appendIdx	 = 0;
            } // end DataBuffer

            // Unit test.
            public void Test(int testSelector){
                byte[] sourceArray;
                int transferred;
                switch(testSelector){
                    case 0:
                        sourceArray = new byte[] { 0x01, 0xFE, 0x00, 0xFF, 0xAA, 0xBB };
                        Append(sourceArray, 0, sourceArray.Length, out transferred);
                        break;
                }
            }

            public bool Append(byte[] sourceArray, int sourceStartIndex, int lengthToAppend, out int transferred) {
                // Copies everything if it fits, otherwise only what fills the buffer. transferred
                // then tells the caller how much input to carry over.
                if (appendIdx + lengthToAppend - 1 < bufferLen) {
                    Array.Copy(sourceArray, sourceStartIndex, this.buffer, appendIdx, lengthToAppend);
                    transferred = lengthToAppend;
                } else {
                    int lengthToWrite = bufferLen - appendIdx;
                    Array.Copy(sourceArray, sourceStartIndex, this.buffer, appendIdx, lengthToWrite);
                    transferred = lengthToWrite;
                }

                // On reaching the end, the write position resets so the same buffer can take the
                // next frame.
                if (appendIdx + lengthToAppend >= bufferLen) {
                    appendIdx = 0;
                    return true; // data was fully transfered to the buffer.
                } else {
                    appendIdx += lengthToAppend;
                    return false; // Still more data to transfer. However, not full transfer has been completed.
                }
            } // End Append
        }// End DataBuffer

        public struct FrameBufferParams {
            public  int frameBufferCount;
            public  byte[] delimiter;
            public  bool storeAs24bppRgbBitmap; // This makes it hard to adapt this to other resolutions than 2592 x 1944.
            public  int imageWidth;
            public  int imageHeight;
            public  int frameLength;
        } // End FrameBufferParams
    }// end class FrameBuffer
} // End namespace SeltaRel

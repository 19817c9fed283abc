/*
 * Estimates frame rate from the gaps between frame arrivals: each RegisterArrivingFrame call
 * closes the interval timed since the previous call and keeps only the newest ones, which
 * GetAverageFrameRate averages.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Collections;


namespace SeltaRel
{
    internal class BufferedFrameRateCalculator
    {
        private Queue<float> m_deltaTimeQueue;
        private Stopwatch m_frameStopWatch;
        private int m_maxQueueSize = 5; //The higher, the less noise there will be on the measured frame rate

        public BufferedFrameRateCalculator(int windowSize)
        {
            m_maxQueueSize = windowSize;
            m_deltaTimeQueue = new Queue<float>();
            m_frameStopWatch = new Stopwatch();
        }

        public void Reset()
        {
            m_deltaTimeQueue.Clear();
            // The next frame starts a new interval rather than spanning the pause.
            m_frameStopWatch.Reset();
        }

        public void RegisterArrivingFrame()
        {
            m_frameStopWatch.Stop();

            // The first call after construction or Reset sees zero elapsed time and only starts
            // timing; gaps under one whole millisecond are skipped too, which keeps zero out of
            // the divisor.
            if (0 < m_frameStopWatch.ElapsedMilliseconds)
            {
                float deltaTime = m_frameStopWatch.ElapsedMilliseconds / 1000.0f;
                m_deltaTimeQueue.Enqueue(deltaTime);
            }

            m_frameStopWatch.Reset();
            m_frameStopWatch.Start();

            // At most one interval is added per call, so one removal caps the queue at the window
            // size.
            if (m_maxQueueSize < m_deltaTimeQueue.Count)
            {
                m_deltaTimeQueue.Dequeue();
            }
        }

        public float GetAverageFrameRate()
        {
            float averageFrameRate = 0;

            if (0 < m_deltaTimeQueue.Count)
            {
                float[] deltaTimes = m_deltaTimeQueue.ToArray();

                float totalInverseDeltaTimes = 0;
                foreach (float deltaTime in deltaTimes)
                {
                    totalInverseDeltaTimes += (1.0f / deltaTime);
                }

                // This averages per-interval rates: gaps of 0.02 s and 0.04 s give (50 + 25) / 2 =
                // 37.5, not 2 / 0.06 = 33.3.
                averageFrameRate = (totalInverseDeltaTimes / deltaTimes.Length);
            }

            return averageFrameRate;
        }
    }

}

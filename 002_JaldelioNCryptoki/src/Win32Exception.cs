/*
 * Carries an integer error code in an exception. ErrorCode and NativeErrorCode both return the
 * constructor's value, and Message keeps the default text.
 */
using System;

namespace Jaldelio.NCryptoki
{
    public class Win32Exception : Exception
    {
        int m_errorCode;

        public Win32Exception(Int32 errorCode)
        {
            m_errorCode = errorCode;
        }
        public Int32 ErrorCode
        {
            get 
            { 
                return this.m_errorCode; 
            }
        }
        public Int32 NativeErrorCode
        {
            get 
            { 
                return this.m_errorCode; 
            }
        }
    }
}

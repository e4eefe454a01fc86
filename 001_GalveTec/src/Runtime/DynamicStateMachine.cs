/*
 * Wraps a delegate as an async state machine: every MoveNext call runs the stored action again,
 * and SetStateMachine does nothing.
 */
using System;
using System.Runtime.CompilerServices;

namespace GalveTec.Runtime
{

    public class DynamicStateMachine : IAsyncStateMachine
    {
        private readonly Action __implementation;

        public DynamicStateMachine(Action implementation)
        {
            __implementation = implementation;
        }

        public void MoveNext()
        {
            __implementation();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }
    }
}

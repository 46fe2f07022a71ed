// Stand-in for the PidController library (no package is served): a PID controller with its output
// clamped to [outMin, outMax].
using System;

namespace PidController
{
    public class PidController
    {
        public double GainProportional;
        public double GainIntegral;
        public double GainDerivative;
        public double SetPoint;
        public double ProcessVariable
        {
            get { return processVariable; }
            set { lastProcessVariable = processVariable; processVariable = value; }
        }

        readonly double outMax, outMin;
        double processVariable, lastProcessVariable, integral;

        public PidController(double gainP, double gainI, double gainD, double outMax, double outMin)
        {
            GainProportional = gainP;
            GainIntegral = gainI;
            GainDerivative = gainD;
            this.outMax = outMax;
            this.outMin = outMin;
        }

        /// <summary>The output after elapsed seconds since the last call.</summary>
        public double ControlVariable(double elapsed)
        {
            double error = SetPoint - ProcessVariable;
            integral = Clamp(integral + GainIntegral * error * elapsed);
            double derivative = elapsed > 0 ? -(processVariable - lastProcessVariable) / elapsed : 0;
            return Clamp(GainProportional * error + integral + GainDerivative * derivative);
        }

        double Clamp(double v) { return Math.Max(outMin, Math.Min(outMax, v)); }
    }
}

// Stand-in for the maker's parameter interfaces (Interop.Parameter, Interop.Parameter2), which
// cannot be had: only the members that EchoSounderViews and its host example call.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.Parameter
{
    /// <summary>Marks a component that offers parameters; the calls themselves are in IParameterProviderDN.</summary>
    public interface IParameterProvider
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    /// <summary>Receives the value and attribute changes of subscribed parameters.</summary>
    public interface IParameterSubscriber2
    {
        void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam);
        void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam);
    }

    /// <summary>A component's parameters, addressed by name.</summary>
    public interface IParameterProviderDN
    {
        void GetParameter_r(string parameterName, out object parameterValue, out int result);
        void SetParameter_r(string parameterName, object parameterValue, out int result);
        void GetParameterByTime_r(string parameterName, ulong time, out object parameterValue, out int result);
        void SetParameterByTime_r(string parameterName, object parameterValue, ulong time, out int result);
        void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result);
        void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result);
        void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result);
        void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result);
        void CloseSubscriptionEx_r(string parameterName, int cookie, out int result);
        void GetParameterCount_r(out int count, out int result);
        void EnumParameters_r(out object enumerator, out int result);
        void FindParameter_r(string parameterName, out object parameter, out int result);
        void GetFirstParameter_r(out string parameterName, out int result);
        void GetNextParameter_r(out string parameterName, out int result);
        void SerializeParameterInfo_r(string parameterName, object storage, out int result);
        void GetErrorInformation(out string info);
    }

    /// <summary>
    /// The application's parameter server: parameters addressed by their full path
    /// ("WindowManager/ModeControl/1/UpperEchogram/Range").
    /// </summary>
    public interface IParameterServerDN
    {
        /// <summary>Subscribes the subscriber to the parameter and delivers its current value through NotifyValueChanged.</summary>
        void GetParameter_r(string parameterPath, object subscriber, ref int cookie, ref int result);
        /// <summary>Sets the parameter's value.</summary>
        void SetParameterNC_r(string parameterPath, object parameterValue, ref int result);
        void SubscribeEx1_r(string parameterPath, object notificationCallback, out int cookie, out object parameterValue, out int result);
        void CloseSubscriptionEx_r(string parameterPath, int cookie, out int result);
        void GetParameterAttribute_r(string parameterPath, string attributeName, out object attribute, out int result);
    }
}

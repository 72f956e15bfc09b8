namespace SybeMex
{
    /// <summary>
    /// Enumeration type represents all commands can be used to get and set Welberex Touchpad Driver parameters.
    /// </summary>
    public enum ecTPItemCode
    {
        /// <summary>
        /// Each value is set explicitly, so declaration order doesn't matter. The number is the
        /// command the driver receives, so changing it sends reads and writes to a different item.
        /// This is the only code with a high byte of 0x03 instead of 0x01.
        /// </summary>
        ecTPDisabledByAPI = 0x3000133,  ///< Get or Set device disable state.
        ecTPDeviceStatus = 0x1000309,   ///< Get the status of device, return HRESULT as error code defined by Welberex
        ecTPDeviceDisableByGPIO = 0x100013F, ///< Get or Set DSD(Device Software Disable) state.
        ecTPSetStickId = 0x1000000,     ///< SetStickId is used to identify the cursor-movement touch stick device.
        ecTPSetTouchpadId = 0x1000001, ///< SetTouchPadId is used to identify touchpad device
        ecTPMaxHandles = 0x100006E, ///< This item handles the number of fingers allowed to be detected
        ecTPDeviceType = 0x10000C8, ///< used by ControlPanel to get the device and dirver version of current touchpad
        ecTPHIDMiniPTPConfig = 0x10002F0, ///< used for HIDMiniPTPConfig.xml to load and update touchpad config data
        ecTPUIStyle = 0x1000257, ///< UI segment UWP or Vista
        ecTPGestures = 0x100012C, ///< Get or Set gestures state
        ecTPPalmThreshold = 0x1000132, ///< Get or Set PalmThreshold
        ecTPTouchThreshold = 0x1000200, ///< Get or Set TouchThreshold
        ecTPMomentumFriction = 0x10002A5, ///< Get or Set MomentumFriction
        ecTPCornerClickAction = 0x100022A, ///< Get or Set CornerClickAction
        ecTP2FClickAction = 0x1000243, ///< Get or Set TwoFingerClickAction
        ecTPMFTapFlags = 0x1000245, ///< Get or Set MFTapFlags
        ecTPMotionSpeed = 0x100029C, ///< Get or Set MotionSpeed
        ecTPUWPKDisableGestures = 0x1000267, ///< Get or Set DisableGestures disable gesture flag              
        /// <summary>
        /// Each field is shifted to its bit offset, so 0x2 in bits 2-3 becomes 0x08 in the mask,
        /// and 0x1 in bits 6-7 becomes 0x40.
        /// </summary>
        ecTPUWPKGesturesMask = 0x1000268, ///< Get or Set GesturesMask to customize gestures.
        //< UWP GesturesMask. bit0-1 :2-finger vertical; bit2-3 :2-finger horizontal; bit4-5 :3finger horizontal; bit 6-7 :level0x0-none 0x1-enable install 0x2-disable(not install) 0x3-na 
        ecTPUWPK2FVScrollFlags = 0x1000269, ///< Get or Set VerticalScrollFlags for disable to normal. 
        ecTPUWPK2FHScrollFlags = 0x100026A, ///< Get or Set HorizontalScrollFlags for disable, normal, and reverse. 
        ecTPUWPK2FPinchFlags = 0x100026B, ///< Get or Set PinchFlags for disable to normal. 
        ecTPUWPK3FSlideAction = 0x100026C, ///< Get or Set ThreeFingerSlideAction. 
        ecTPUWPK4FSlideAction = 0x100026D, ///< Get or Set FourFingerSlideAction. 
        ecTPUWPK2FInertiaScrollFlags = 0x100026E, ///< Get or Set TwoFingerInertiaScrollFlags. 
        ecTPUWPK3FTapAction = 0x100026F, ///< Get or Set ThreeFingerTapAction. 
        ecTPUWPK4FTapAction = 0x1000270, ///< Get or Set FingerTapAction for UWP. 
        ecTPUWPLeaveTPOnWithMouseConnected = 0x1000276, ///< Get or Set TPOnWithMouseConnected for UWP. 
        //< update Pointing Stick for UWP
        ecPSPushSpeed = 0x1000321, ///< Get or Set PointingStickPushSpeed.
        ecTPMiddleButtonAction = 0x1000221, ///< Get or Set MiddleButtonAction(On/OFF) for UWP.
        //< update Sensitivity for UWP
        ecTPXLoSensor = 0x10001F4, ///< XLo Sensor 
        ecTPYLoSensor = 0x10001F5, ///< YLo Sensor 
        ecTPXHiSensor = 0x10001F6, ///< XHi Sensor 
        ecTPYHiSensor = 0x10001F7, ///< YHi Sensor 

        /// <summary>
        /// Each top-left code is followed by its width-height code. The enable switches sit outside
        /// these pairs, at 0x1000336, 0x1000337 and 0x100033C.
        /// </summary>
        ecTPEdgeTapZoneTopLeft = 0x01000338,
        ecTPEdgeTapZoneWidthHeight = 0x01000339,
        ecTPOriginationZoneTopLeft = 0x0100033A,
        ecTPOriginationZoneWidthHeight = 0x0100033B,
        ecTPEnableEdgeTapZone = 0x01000336,
        ecTPEnableButtonTapZone = 0x0100033C,
        ecTPEnableOriginationZone = 0x01000337,

        ecTPZMax = 0x10001FE, ///<  Z Max      
        ecTPNotifyEnhLaunchMouseCPL = 0x10002B6,
    }
}

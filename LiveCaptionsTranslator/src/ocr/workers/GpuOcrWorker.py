"""GPU OCR worker (embedded resource "Echo.GpuOcrWorker").

GpuChatOcr starts this script with the Python runtime that GpuOcrComponent installs:
    python.exe -I -u worker.py --root <component root> --group <model group> --recognizer <file>
It reads one JSON request per line on stdin and answers each with exactly one JSON line on stdout,
the same protocol as the Windows OCR worker. Request fields (names are matched without case):
    Language          the chat language; the model group was already chosen from it
    image             base64 of tightly packed BGRA pixels, width * height * 4 bytes
    width, height
    warmup            load the models and run them once on a blank frame of that size
Reply fields are those of WindowsChatOcr.Result: Lines, Error, Details (Text, X, Y, Width, Height
in frame pixels, Confidence), Skipped, EngineLoadMs, RecognitionMs, DebugError, LanguageAvailable.

Text is found with a DB text detector and read with a CTC line recognizer (PP-OCR ONNX models),
both run by ONNX Runtime on DirectML. The recognizer's character list is read from its
"character" metadata, or from a text file of the same name beside the model.
"""

import argparse
import base64
import json
import math
import os
import sys
import time

import cv2
import numpy as np
import onnxruntime as ort

DETECTOR = os.path.join("models", "PP-OCRv5_mobile_det.onnx")
GPU_PROVIDER = "DmlExecutionProvider"
# Detection: probability threshold, minimum mean score of a box, box growth and longest side.
BINARY_THRESHOLD = 0.3
BOX_THRESHOLD = 0.6
UNCLIP_RATIO = 1.5
LONGEST_SIDE = 1600
# Recognition: line height fed to the model, batch size and the lowest confidence kept.
LINE_HEIGHT = 48
BATCH = 6
DROP_SCORE = 0.5


class GpuUnavailable(Exception):
    pass


class Engine:
    def __init__(self, root, recognizer):
        if GPU_PROVIDER not in ort.get_available_providers():
            raise GpuUnavailable()
        options = ort.SessionOptions()
        # DirectML needs sequential execution without memory patterns.
        options.enable_mem_pattern = False
        options.execution_mode = ort.ExecutionMode.ORT_SEQUENTIAL
        self.detector = self._session(os.path.join(root, DETECTOR), options)
        recognizer_path = os.path.join(root, "models", recognizer)
        self.recognizer = self._session(recognizer_path, options)
        self.characters = self._characters(recognizer_path)

    @staticmethod
    def _session(path, options):
        session = ort.InferenceSession(path, options, providers=[GPU_PROVIDER])
        if session.get_providers()[0] != GPU_PROVIDER:
            raise GpuUnavailable()
        return session

    def _characters(self, path):
        meta = self.recognizer.get_modelmeta().custom_metadata_map
        if "character" in meta:
            characters = meta["character"].splitlines()
        else:
            with open(os.path.splitext(path)[0] + ".txt", encoding="utf-8") as keys:
                characters = [line.rstrip("\r\n") for line in keys]
        classes = self.recognizer.get_outputs()[0].shape[-1]
        # Index 0 is the CTC blank; models trained with a space class put it last.
        table = ["blank"] + characters
        if isinstance(classes, int) and classes == len(table) + 1:
            table.append(" ")
        return table

    def detect(self, image):
        height, width = image.shape[:2]
        ratio = min(2.0, LONGEST_SIDE / max(height, width))
        resized_h = max(32, int(round(height * ratio / 32)) * 32)
        resized_w = max(32, int(round(width * ratio / 32)) * 32)
        resized = cv2.resize(image, (resized_w, resized_h)).astype(np.float32) / 255.0
        resized = (resized - (0.485, 0.456, 0.406)) / (0.229, 0.224, 0.225)
        tensor = resized.transpose(2, 0, 1)[np.newaxis].astype(np.float32)
        name = self.detector.get_inputs()[0].name
        probability = self.detector.run(None, {name: tensor})[0][0, 0]
        bitmap = (probability > BINARY_THRESHOLD).astype(np.uint8)
        contours, _ = cv2.findContours(bitmap * 255, cv2.RETR_LIST, cv2.CHAIN_APPROX_SIMPLE)
        scale_x, scale_y = width / resized_w, height / resized_h
        boxes = []
        for contour in contours:
            x, y, w, h = cv2.boundingRect(contour)
            if min(w, h) < 3:
                continue
            if float(probability[y:y + h, x:x + w].mean()) < BOX_THRESHOLD:
                continue
            # Grows the box by area * ratio / perimeter, as DB post-processing does.
            grow = w * h * UNCLIP_RATIO / (2.0 * (w + h))
            left = max(0.0, (x - grow) * scale_x)
            top = max(0.0, (y - grow) * scale_y)
            right = min(float(width), (x + w + grow) * scale_x)
            bottom = min(float(height), (y + h + grow) * scale_y)
            if right - left >= 2 and bottom - top >= 2:
                boxes.append((left, top, right - left, bottom - top))
        boxes.sort(key=lambda box: (round(box[1] / 8), box[0]))
        return boxes

    def recognize(self, image, boxes):
        crops = []
        for left, top, w, h in boxes:
            crop = image[int(top):int(math.ceil(top + h)), int(left):int(math.ceil(left + w))]
            crops.append(crop)
        results = [("", 0.0)] * len(crops)
        order = sorted(range(len(crops)), key=lambda i: crops[i].shape[1] / max(1, crops[i].shape[0]))
        name = self.recognizer.get_inputs()[0].name
        for start in range(0, len(order), BATCH):
            batch = order[start:start + BATCH]
            widest = max(crops[i].shape[1] / max(1, crops[i].shape[0]) for i in batch)
            target_w = max(LINE_HEIGHT, int(math.ceil(LINE_HEIGHT * widest)))
            tensor = np.zeros((len(batch), 3, LINE_HEIGHT, target_w), dtype=np.float32)
            for row, index in enumerate(batch):
                crop = crops[index]
                w = min(target_w, max(1, int(math.ceil(LINE_HEIGHT * crop.shape[1] / max(1, crop.shape[0])))))
                line = cv2.resize(crop, (w, LINE_HEIGHT)).astype(np.float32) / 255.0
                tensor[row, :, :, :w] = ((line - 0.5) / 0.5).transpose(2, 0, 1)
            output = self.recognizer.run(None, {name: tensor})[0]
            for row, index in enumerate(batch):
                results[index] = self._decode(output[row])
        return results

    def _decode(self, steps):
        best = steps.argmax(axis=1)
        scores = steps.max(axis=1)
        text, kept, previous = [], [], -1
        for step, index in enumerate(best):
            # CTC: repeated classes collapse and the blank separates them.
            if index != previous and index != 0 and index < len(self.characters):
                text.append(self.characters[index])
                kept.append(float(scores[step]))
            previous = index
        return "".join(text), (sum(kept) / len(kept) if kept else 0.0)


def reply():
    return {
        "Lines": [], "Error": "", "Details": None, "Skipped": False, "EngineLoadMs": 0.0,
        "RecognitionMs": 0.0, "DebugCapturePath": None, "DebugError": None,
        "LanguageAvailable": True, "AvailableLanguages": None,
    }


def handle(request, state, arguments, answer):
    request = {str(key).lower(): value for key, value in request.items()}
    if state.get("engine") is None:
        started = time.perf_counter()
        state["engine"] = Engine(arguments.root, arguments.recognizer)
        answer["EngineLoadMs"] = (time.perf_counter() - started) * 1000.0
    engine = state["engine"]
    width, height = int(request.get("width") or 0), int(request.get("height") or 0)
    if request.get("warmup"):
        answer["Skipped"] = True
        # Without a size the models are only loaded.
        if width <= 0 or height <= 0:
            return
        image = np.zeros((height, width, 3), dtype=np.uint8)
    else:
        if width <= 0 or height <= 0 or not request.get("image"):
            answer["Error"] = "聊天截图为空。"
            return
        pixels = base64.b64decode(request["image"])
        if len(pixels) != width * height * 4:
            answer["Error"] = "聊天截图尺寸不符。"
            return
        image = np.frombuffer(pixels, dtype=np.uint8).reshape(height, width, 4)[:, :, :3].copy()
    started = time.perf_counter()
    boxes = engine.detect(image)
    if request.get("warmup"):
        # One blank line through the recognizer as well, so its first run is paid here too.
        boxes = boxes or [(0.0, 0.0, float(min(width, 4 * LINE_HEIGHT)), float(min(height, LINE_HEIGHT)))]
    results = engine.recognize(image, boxes) if boxes else []
    answer["RecognitionMs"] = (time.perf_counter() - started) * 1000.0
    if request.get("warmup"):
        return
    details = []
    for (left, top, w, h), (text, confidence) in zip(boxes, results):
        if not text.strip() or confidence < DROP_SCORE:
            continue
        details.append({"Text": text, "X": left, "Y": top, "Width": w, "Height": h, "Confidence": confidence})
    answer["Lines"] = [detail["Text"] for detail in details]
    answer["Details"] = details


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--group", required=True)
    parser.add_argument("--recognizer", required=True)
    arguments = parser.parse_args()
    state = {}
    while True:
        raw = sys.stdin.buffer.readline()
        if not raw:
            break
        if not raw.strip():
            continue
        answer = reply()
        try:
            handle(json.loads(raw.decode("utf-8")), state, arguments, answer)
        except GpuUnavailable:
            answer["Error"] = "GPU 加速不可用，请切换轻量识别。"
        except Exception as error:  # every request gets a reply, even a failed one
            answer["Error"] = "增强识别失败，请重试。"
            answer["DebugError"] = "%s: %s" % (type(error).__name__, error)
        sys.stdout.write(json.dumps(answer) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
